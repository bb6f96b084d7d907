/*
 * Answers whether one ontology class is a subclass of another by a breadth-first walk up direct
 * superclass links; a class counts as a subclass of itself.
 */
using System;
using System.Collections.Generic;

namespace Selravo.Atlas.Infrastructure.Persistence.Validation;

public sealed class SubClassOfWalker : ISubClassOfWalker
{
    private readonly IOntologyStore _ontology;

    public SubClassOfWalker(IOntologyStore ontology)
    {
        _ontology = ontology ?? throw new ArgumentNullException(nameof(ontology));
    }

    public bool IsSubClassOf(string childUri, string candidateAncestor)
    {
        if (string.Equals(childUri, candidateAncestor, StringComparison.Ordinal))
            return true;

        // visited stops the walk from looping when the superclass graph has a cycle or reaches a
        // class by two routes.
        var visited = new HashSet<string>(StringComparer.Ordinal) { childUri };
        var frontier = new Queue<string>();
        frontier.Enqueue(childUri);

        while (frontier.Count > 0)
        {
            var current = frontier.Dequeue();
            foreach (var parent in _ontology.GetDirectSuperClasses(current))
            {
                if (string.Equals(parent, candidateAncestor, StringComparison.Ordinal))
                    return true;
                if (visited.Add(parent))
                    frontier.Enqueue(parent);
            }
        }
        return false;
    }
}
