// Stand-in for the PriorityQueues package, which no registry here serves. EvdaVel/src/Program.Start.cs
// imports its namespace and uses none of its types, so the namespace is declared with nothing in it.
namespace PriorityQueues
{
}
