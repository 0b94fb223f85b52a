/*
 * Turns one console line into a text answer. A line without a leading colon is handed to
 * Evaluator.Run and the result is described. A colon line is split into a verb and its argument
 * and sent to one handler. The dump, components and children handlers first evaluate their
 * argument the same way, then inspect the object through Unity's scene API or reflection. Handlers
 * share no state between calls and each returns a finished string, with long listings capped so
 * one command cannot produce an unbounded reply.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace NebulaLamb
{
    // Commands understood by the debug console. Evaluation and execution both happen on Unity's main
    // thread, because half of what an investigation wants to know is only true there - transforms,
    // animations, active scenes and anything owned by Unity's message loop. Everything here is
    // deliberately generic: it works over whatever the game already has, and never names one of its
    // screens or their fields, so it cannot fall out of step when the game is updated.
    public static class Commands
    {
        /// <summary>
        /// Used only by Members; FlattenHierarchy adds public and protected static members
        /// inherited from base classes, but private statics of base classes still stay out.
        /// </summary>
        private const BindingFlags AllMembers = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy;

        public static string Execute(string line)
        {
            line = line.Trim();
            if (!line.StartsWith(":"))
            {
                // Depth 1 lets a collection result list its items one level deep; items that are
                // themselves collections are printed through ToString.
                return Describe(Evaluator.Run(line), 1);
            }
            var space = line.IndexOf(' ');
            // For ":find Player", space is 5, so verb is "find" and rest is "Player"; ":scenes"
            // has no space, so verb is "scenes" and rest is empty.
            var verb = space < 0 ? line.Substring(1) : line.Substring(1, space - 1);
            var rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            switch (verb)
            {
                case "scenes": return Scenes();
                case "find": return Find(rest);
                // The argument of dump, components and children is an expression, evaluated
                // exactly like a colon-less line before it is inspected.
                case "dump": return Dump(Evaluator.Run(rest));
                case "members": return Members(rest);
                case "components": return ComponentsOf(Evaluator.Run(rest));
                case "children": return ChildrenOf(Evaluator.Run(rest));
                case "log": return LogCommand(rest);
                case "session": return Session.Instance == null ? "no session" : Session.Instance.StatusText();
                case "types": return TypesMatching(rest);
                default: return "unknown command :" + verb;
            }
        }

        private static string LogCommand(string rest)
        {
            if (rest == "clear")
            {
                LogBuffer.Clear();
                return "cleared";
            }
            var parts = rest.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            // ":log 20 error" reads 20 lines filtered by "error", ":log error" reads the default
            // 60 lines filtered by "error", and a bare ":log" reads 60 unfiltered lines.
            var lines = parts.Length > 0 && int.TryParse(parts[0], out var count) ? count : 60;
            var filter = parts.Length > 1 ? parts[1] : (parts.Length == 1 && !int.TryParse(parts[0], out _) ? parts[0] : null);
            return LogBuffer.Tail(lines, filter);
        }

        private static string Scenes()
        {
            var builder = new StringBuilder();
            builder.AppendLine("active: " + SceneManager.GetActiveScene().name);
            for (var i = 0; i < SceneManager.sceneCount; i++)
            {
                var scene = SceneManager.GetSceneAt(i);
                builder.AppendLine($"  {scene.name} loaded={scene.isLoaded} roots={scene.rootCount}");
            }
            return builder.ToString();
        }

        // Searches live objects by name. Hidden objects count - Unity's own object list cannot see
        // an inactive screen, which is exactly the one a game has usually just opened.
        private static string Find(string text)
        {
            var builder = new StringBuilder();
            var shown = 0;
            foreach (var found in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                // Objects with an invalid scene are assets or prefabs rather than live objects, so
                // they are skipped; an empty search text matches every name, because IndexOf of an
                // empty string returns 0.
                if (found.name.IndexOf(text, StringComparison.OrdinalIgnoreCase) < 0 || !found.scene.IsValid())
                {
                    continue;
                }
                builder.AppendLine($"{PathOf(found.transform)} active={found.activeInHierarchy} id={found.GetInstanceID()}");
                // The cap is checked after appending, so at most 80 matches are printed, followed
                // by "...".
                if (++shown >= 80)
                {
                    builder.AppendLine("...");
                    break;
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Builds a root-first path such as "Canvas/Panel/Button"; the scene name is not part of
        /// it, so objects in different scenes can show the same path.
        /// </summary>
        private static string PathOf(Transform transform)
        {
            var path = transform.name;
            while (transform.parent != null)
            {
                transform = transform.parent;
                path = transform.name + "/" + path;
            }
            return path;
        }

        private static string ComponentsOf(object value)
        {
            // A Component is traced back to the GameObject it sits on, so either kind of value
            // gives the same listing.
            var game = (value as GameObject) ?? (value as Component)?.gameObject;
            if (game == null)
            {
                return "not a GameObject or Component";
            }
            var builder = new StringBuilder();
            foreach (var component in game.GetComponents<Component>())
            {
                // A component whose script went missing shows up as null, and GetType() on it dies.
                builder.AppendLine(component == null ? "(missing script)" : component.GetType().FullName +
                    (component is Behaviour behaviour ? $" enabled={behaviour.enabled}" : ""));
            }
            return builder.ToString();
        }

        // The hierarchy is the quickest way to see a screen's shape without guessing field names.
        private static string ChildrenOf(object value)
        {
            // Iterating a Transform yields only its direct children, so deeper levels need another
            // children call on a child.
            var transform = (value as GameObject)?.transform ?? (value as Component)?.transform;
            if (transform == null)
            {
                return "not a GameObject or Component";
            }
            var builder = new StringBuilder();
            foreach (Transform child in transform)
            {
                // activeSelf is the child's own flag, so a child can show true while an inactive
                // parent still hides it, unlike Find, which reports activeInHierarchy.
                builder.AppendLine($"{child.name} active={child.gameObject.activeSelf}");
            }
            return builder.ToString();
        }

        private static string TypesMatching(string text)
        {
            var builder = new StringBuilder();
            var shown = 0;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException error)
                {
                    // When some types of an assembly fail to load, the exception still carries the
                    // ones that did, with nulls in place of the failures; only the loadable ones
                    // are kept.
                    types = error.Types.Where(type => type != null).ToArray();
                }
                foreach (var type in types)
                {
                    // FullName can be null, for example for generic type parameters, and such
                    // types are skipped.
                    if (type.FullName == null || type.FullName.IndexOf(text, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }
                    builder.AppendLine(type.FullName + "  [" + assembly.GetName().Name + "]");
                    // Returning here leaves both loops at the 100th match, and no "..." marker is
                    // added.
                    if (++shown >= 100)
                    {
                        return builder.ToString();
                    }
                }
            }
            return builder.ToString();
        }

        private static string Members(string text)
        {
            // ":members Foo bar" looks up type Foo and keeps only members whose names contain
            // "bar", ignoring case.
            var parts = text.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            var type = Evaluator.ResolveType(parts[0]);
            if (type == null)
            {
                return "unknown type " + parts[0];
            }
            string filter = parts.Length > 1 ? parts[1] : null;
            var builder = new StringBuilder();
            // Members are grouped by kind in MemberType enum order, then sorted by name within
            // each group.
            foreach (var member in type.GetMembers(AllMembers).OrderBy(member => member.MemberType).ThenBy(member => member.Name))
            {
                if (filter != null && member.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                builder.AppendLine(DescribeMember(member));
            }
            return builder.ToString();
        }

        private static string DescribeMember(MemberInfo member)
        {
            switch (member)
            {
                case FieldInfo field:
                    return $"field  {(field.IsStatic ? "static " : "")}{field.FieldType.Name} {field.Name}";
                case PropertyInfo property:
                    return $"prop   {property.PropertyType.Name} {property.Name}";
                case MethodInfo method:
                    // An optional parameter shows its default, for example "Int32 count=10"; type
                    // names come from Type.Name, so a generic appears as "List`1".
                    var parameters = string.Join(", ", method.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name + (p.IsOptional ? "=" + p.DefaultValue : "")));
                    return $"method {(method.IsStatic ? "static " : "")}{method.ReturnType.Name} {method.Name}({parameters})";
                default:
                    // Constructors are not MethodInfo, so they land here together with events and
                    // nested types.
                    return member.MemberType + " " + member.Name;
            }
        }

        // A screen's useful state lives in public AND private fields, so dump walks all instance
        // fields and the public parameterless properties that read plain state.
        private static string Dump(object value)
        {
            if (value == null)
            {
                return "null";
            }
            var builder = new StringBuilder();
            var type = value.GetType();
            builder.AppendLine(type.FullName);
            // Only instance fields of the runtime type are read; private fields declared on base
            // classes are not returned by GetFields.
            foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                string described;
                try
                {
                    // Depth 0 keeps each field to one value, so a collection field shows its
                    // ToString rather than its items.
                    described = Describe(field.GetValue(value), 0);
                }
                catch (Exception error)
                {
                    described = "<" + error.GetType().Name + ">";
                }
                builder.AppendLine("  " + field.Name + " = " + Clip(described));
            }
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Indexers and write-only properties cannot be read without arguments; properties
                // declared exactly in the UnityEngine namespace, such as transform, are skipped,
                // while sub-namespaces like UnityEngine.UI still count.
                if (property.GetIndexParameters().Length != 0 || !property.CanRead || property.DeclaringType.Namespace == "UnityEngine")
                {
                    continue;
                }
                string described;
                try
                {
                    described = Describe(property.GetValue(value, null), 0);
                }
                catch (Exception error)
                {
                    // A throwing property getter reaches here wrapped in
                    // TargetInvocationException, so the inner exception is named instead;
                    // FieldInfo.GetValue does not wrap, which is why the field loop reports the
                    // exception directly.
                    described = "<" + (error.InnerException ?? error).GetType().Name + ">";
                }
                builder.AppendLine("  " + property.Name + " => " + Clip(described));
            }
            return builder.ToString();
        }

        private static string Clip(string text)
        {
            text = text.Replace("\n", " | ");
            // Newlines become " | " so each member stays on one output line; a 300-character value
            // is cut to 220 characters plus "...".
            return text.Length > 220 ? text.Substring(0, 220) + "..." : text;
        }

        // Values that came from an object Unity has since destroyed compare equal to null, which is
        // true but not telling - a scene transition would otherwise look like the data was lost.
        public static string Describe(object value, int depth)
        {
            if (value == null)
            {
                return "null";
            }
            // Unity's overloaded equality reports a destroyed object as null while the reference
            // is still real; this check has to come before reading name, which fails on a
            // destroyed object.
            if (value is UnityEngine.Object && value as UnityEngine.Object == null)
            {
                return "null (destroyed " + value.GetType().Name + ")";
            }
            // Strings are handled before IEnumerable, since a string is a sequence of chars and
            // would otherwise be listed one char per line.
            if (value is string s)
            {
                return "\"" + s + "\"";
            }
            if (value is UnityEngine.Object unityObject)
            {
                return unityObject.name + " (" + value.GetType().Name + ")";
            }
            if (value is IEnumerable list && depth > 0)
            {
                var builder = new StringBuilder();
                var count = 0;
                foreach (var item in list)
                {
                    // The loop stops at 60, so "count=" then shows 60 even if the collection holds
                    // more, and "..." marks the cut.
                    if (count >= 60)
                    {
                        builder.AppendLine("  ...");
                        break;
                    }
                    builder.AppendLine($"  [{count}] {Describe(item, depth - 1)}");
                    count++;
                }
                // A list of three ints at depth 1 gives "List`1 count=3" followed by lines such as
                // "  [0] 5  (Int32)".
                return $"{value.GetType().Name} count={count}\n{builder}";
            }
            // Everything else falls back to ToString plus its short type name, so the integer 5
            // becomes "5  (Int32)".
            return value + "  (" + value.GetType().Name + ")";
        }
    }
}
