/*
 * Keeps in-memory type trees for three registries. Core trees are rebuilt from
 * PrincipalType.AllCoreTypes on every read. Community and local trees live in two dictionaries
 * keyed by root name and grow only through AddSubtype. Reads return fresh TypeTreeNode copies, so
 * callers never share the mutable TypeNode lists.
 */
using System.Collections.Concurrent;
using PelmeTro.Contracts;

namespace PelmeTro.API.Services;

/// <summary>
/// In-memory tree of allowed types per registry.
/// Core types come from PrincipalType.AllCoreTypes.
/// Community and Local types are created at runtime via AddSubtype.
/// </summary>
public class TypeRegistryService
{
    private readonly ConcurrentDictionary<string, TypeNode> _communityRoots = new();
    private readonly ConcurrentDictionary<string, TypeNode> _localRoots = new();

    /// <summary>
    /// Matching is case-insensitive, so "Core" works, and an unknown registry yields a childless
    /// node carrying its own name.
    /// </summary>
    public TypeTreeNode GetRegistryTree(string registry) => registry.ToLowerInvariant() switch
    {
        "core"      => BuildCoreTree(),
        "community" => BuildUserTree(_communityRoots, "org"),
        "local"     => BuildUserTree(_localRoots, "local"),
        _           => new TypeTreeNode { Name = registry, FullType = registry }
    };

    public PrincipalType AddSubtype(string registry, string parentFullName, string childLevel)
    {
        // Dots and colons are rejected because they separate hierarchy levels and the registry
        // prefix in FullType.
        if (string.IsNullOrWhiteSpace(childLevel) || childLevel.Contains('.') || childLevel.Contains(':'))
            throw new ArgumentException("Invalid child level name");

        var parentType = new PrincipalType(parentFullName);
        var newType = parentType.CreateChild(childLevel);

        // Unlike GetRegistryTree, this check is exact: any other value, including "Community" or
        // "core", writes into the local tree.
        var dict = registry == "community" ? _communityRoots : _localRoots;
        var rootName = parentType.Hierarchy.Split('.')[0];
        // The dictionary is thread-safe, but the Children lists inside it are not, so every edit
        // here and every snapshot in BuildUserTree takes this lock.
        lock (dict)
        {
            if (!dict.TryGetValue(rootName, out var root))
            {
                root = new TypeNode { Name = rootName, FullType = parentType.Registry + ":" + rootName };
                dict[rootName] = root;
            }
            // If Hierarchy is "a.b" and the child is "c", root "a" is found or created, then
            // AddToTree walks to "b" and adds "c" under it.
            AddToTree(root, parentType.Hierarchy, childLevel);
        }

        return newType;
    }

    private void AddToTree(TypeNode node, string parentPath, string childLevel)
    {
        var parts = parentPath.Split('.');
        // The loop starts at 1 because parts[0] is the root already passed in, and any missing
        // middle levels are created on the way.
        for (int i = 1; i < parts.Length; i++)
        {
            var child = node.Children.FirstOrDefault(c => c.Name == parts[i]);
            if (child == null)
            {
                child = new TypeNode { Name = parts[i], FullType = node.FullType + "." + parts[i] };
                node.Children.Add(child);
            }
            node = child;
        }
        // A duplicate name is ignored, while AddSubtype still returns the new type.
        if (!node.Children.Any(c => c.Name == childLevel))
            node.Children.Add(new TypeNode { Name = childLevel, FullType = node.FullType + "." + childLevel });
    }

    /// <summary>
    /// For a core type with Registry r and Hierarchy "a.b", this yields root FullType "r:a" and
    /// child FullType "r:a.b".
    /// </summary>
    private static TypeTreeNode BuildCoreTree()
    {
        var roots = new List<TypeTreeNode>();
        foreach (var t in PrincipalType.AllCoreTypes)
        {
            var parts = t.Hierarchy.Split('.');
            var rootName = parts[0];
            var root = roots.FirstOrDefault(r => r.Name == rootName);
            if (root == null)
            {
                root = new TypeTreeNode { Name = rootName, FullType = t.Registry + ":" + rootName };
                roots.Add(root);
            }

            var node = root;
            for (int i = 1; i < parts.Length; i++)
            {
                var child = node.Children.FirstOrDefault(c => c.Name == parts[i]);
                if (child == null)
                {
                    child = new TypeTreeNode { Name = parts[i], FullType = node.FullType + "." + parts[i] };
                    node.Children.Add(child);
                }
                node = child;
            }
        }
        return new TypeTreeNode { Name = "core", FullType = "core", Children = roots };
    }

    private static TypeTreeNode BuildUserTree(ConcurrentDictionary<string, TypeNode> dict, string prefix)
    {
        lock (dict) return new()
        {
            Name = prefix,
            FullType = prefix,
            Children = dict.Values.Select(ToTreeNode).ToList()
        };
    }

    private static TypeTreeNode ToTreeNode(TypeNode node) => new()
    {
        Name = node.Name,
        FullType = node.FullType,
        Children = node.Children.Select(ToTreeNode).ToList()
    };

    public class TypeNode
    {
        public string Name { get; set; } = "";
        public string FullType { get; set; } = "";
        public List<TypeNode> Children { get; set; } = new();
    }
}

public class TypeTreeNode
{
    public string Name { get; set; } = "";
    public string FullType { get; set; } = "";
    public List<TypeTreeNode> Children { get; set; } = new();
}
