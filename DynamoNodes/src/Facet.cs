/*
 * Declares an empty class that holds no state and has only a public constructor taking no
 * arguments.
 */
using Dynamo.Models;
using Dynamo.Nodes;

namespace Dynamo.Nodes
{
    public class Facet
    {
        public Facet() {}


    };
}
