/*
 * Evaluates one console statement per call by reflection. Run turns the text into tokens, and a
 * recursive-descent Parser reads one of three forms: a `$name = expr` assignment, a `chain = expr`
 * write, or a lone chain whose value is returned. A chain starts from a literal, a variable, a
 * parenthesized expression, `typeof`, `new` or a type name. Each `.member`, `.method(args)` or
 * `[key]` step builds a Reference, which stays unevaluated until the parser knows whether to read
 * it or write it. Calls and constructors choose an overload through TryBind, and writes convert
 * their value through TryConvert the same way. The static Variables and TypeCache dictionaries
 * carry state from one call to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace NebulaLamb;

/// <summary>
/// A small reflection evaluator for the in-game console: type paths, member reads and writes,
/// method calls, indexing, `typeof`, `new` and `$name` variables.
///
/// Variables persist across submissions.
/// </summary>
public static class Evaluator
{
    /// <summary>
    /// Text is a string literal with its quotes removed and escapes resolved. End is a sentinel
    /// that Tokenize appends once after the last real token.
    /// </summary>
    private enum TokenKind { Identifier, Number, Text, Symbol, End }

    private struct Token
    {
        public TokenKind Kind;
        public string Value;

        /// <summary>
        /// Used in parse error messages, so an unexpected closing bracket reads as Symbol:).
        /// </summary>
        public override string ToString() => Kind + ":" + Value;
    }

    /// <summary>
    /// Non-public members are included, so private fields, methods, indexers and constructors are
    /// all reachable from the console.
    /// </summary>
    private const System.Reflection.BindingFlags InstanceMembers =
        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;

    /// <summary>
    /// Every use here also ORs in DeclaredOnly and walks BaseType by hand, which reaches private
    /// statics declared on base classes as well.
    /// </summary>
    private const System.Reflection.BindingFlags StaticMembers =
        System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
        | System.Reflection.BindingFlags.FlattenHierarchy;

    /// <summary>
    /// Keyed by the name without its `$`. Values are stored exactly as produced, with no
    /// conversion, and may be null.
    /// </summary>
    private static readonly Dictionary<string, object> Variables = new Dictionary<string, object>();
    /// <summary>
    /// Holds misses as null as well as hits, so a name that failed once comes back null from here
    /// without another assembly scan.
    /// </summary>
    private static readonly Dictionary<string, Type> TypeCache = new Dictionary<string, Type>();

    /// <summary>Short names for the built-in types.</summary>
    private static readonly Dictionary<string, Type> Aliases = new Dictionary<string, Type>
    {
        { "int", typeof(int) }, { "float", typeof(float) }, { "double", typeof(double) },
        { "string", typeof(string) }, { "bool", typeof(bool) }, { "object", typeof(object) },
        { "long", typeof(long) }
    };

    /// <summary>
    /// Each call parses exactly one statement from a fresh token list. Parse, conversion and
    /// reflection exceptions reach the caller unchanged, and side effects of calls made before a
    /// failure stay in place.
    /// </summary>
    public static object Run(string text)
    {
        Parser p = new Parser(Tokenize(text));
        return p.Statement();
    }

    /// <summary>Pre-seed `$name`.</summary>
    public static void SetVariable(string name, object value) => Variables[name] = value;

    /// <summary>Resolves a dotted name to `Outer+Nested`, trying both qualified and Unity-short spellings.</summary>
    public static Type ResolveType(string name)
    {
        if (Aliases.TryGetValue(name, out Type alias))
        {
            return alias;
        }

        if (TypeCache.TryGetValue(name, out Type cached))
        {
            return cached;
        }

        // The plain name is tried first, then the UnityEngine-prefixed one, so `Time` resolves
        // without its namespace. When several assemblies hold the same full name, the first one
        // GetAssemblies lists wins.
        Type found = FindType(name) ?? FindType("UnityEngine." + name);
        if (found == null)
        {
            // The split between namespace and nesting is unknown,
            // so try each prefix/suffix boundary.
            string[] parts = name.Split('.');
            // For `A.B.C` this tries `A.B+C`, then `A+B+C`, each also under UnityEngine., so the
            // longest namespace is preferred and the loop stops at the first hit. A name without
            // dots skips the loop.
            for (int i = parts.Length - 1; i >= 1 && found == null; i--)
            {
                string ns = string.Join(".", parts.Take(i).ToArray());
                string nested = string.Join("+", parts.Skip(i).ToArray());
                found = FindType(ns + "+" + nested) ?? FindType("UnityEngine." + ns + "+" + nested);
            }
        }

        TypeCache[name] = found;
        return found;
    }

    private static Type FindType(string name)
    {
        foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type found;
            try
            {
                // With throwOnError false a missing name gives null. The catch covers other
                // failures from an assembly, which then simply drops out of the search.
                found = assembly.GetType(name, false);
            }
            catch (Exception)
            {
                continue;
            }

            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Single pass over the text. Any character that starts no identifier, number or string becomes
    /// a one-character Symbol, so `.`, `(`, `[`, `$`, `=`, `&lt;` and `,` each arrive alone, and no
    /// multi-character operator is ever formed.
    /// </summary>
    private static List<Token> Tokenize(string text)
    {
        List<Token> tokens = new List<Token>();
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            if (char.IsWhiteSpace(c))
            {
                i++;
            }
            else if (char.IsLetter(c) || c == '_')
            {
                int start = i;
                // Backticks stay inside identifiers so generic type names such as List`1 can be
                // written the way reflection spells them.
                while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_' || text[i] == '`'))
                {
                    i++;
                }

                tokens.Add(new Token { Kind = TokenKind.Identifier, Value = text.Substring(start, i - start) });
            }
            else if (char.IsDigit(c) || (c == '-' && i + 1 < text.Length && char.IsDigit(text[i + 1])))
            {
                int start = i;
                i++;
                // Any run of digits, dots and the letters f, d, L and e is one token, so `1.5f`
                // and `2L` arrive whole and ParseNumber picks their type.
                while (i < text.Length && (char.IsDigit(text[i]) || text[i] == '.' || text[i] == 'f' || text[i] == 'd' || text[i] == 'L' || text[i] == 'e'))
                {
                    i++;
                }

                tokens.Add(new Token { Kind = TokenKind.Number, Value = text.Substring(start, i - start) });
            }
            else if (c == '"')
            {
                StringBuilder sb = new StringBuilder();
                i++;
                while (i < text.Length && text[i] != '"')
                {
                    // A backslash makes the next character literal: `\"` puts a quote in the text
                    // and `\\` a backslash, while `\n` loses its backslash and yields just n.
                    if (text[i] == '\\' && i + 1 < text.Length)
                    {
                        i++;
                    }

                    sb.Append(text[i]);
                    i++;
                }

                // Steps over the closing quote. Without one, the string runs to the end of the
                // text and this step leaves i past the length, which ends the outer loop.
                i++;
                tokens.Add(new Token { Kind = TokenKind.Text, Value = sb.ToString() });
            }
            else
            {
                tokens.Add(new Token { Kind = TokenKind.Symbol, Value = c.ToString() });
                i++;
            }
        }

        tokens.Add(new Token { Kind = TokenKind.End, Value = "" });
        return tokens;
    }

    /// <summary>
    /// Searches one type at a time from the most derived upward with DeclaredOnly, since GetField
    /// alone does not return private fields declared on a base class. The nearest declaration wins
    /// when a derived type hides a base field.
    /// </summary>
    private static System.Reflection.FieldInfo FindField(Type type, string name, System.Reflection.BindingFlags flags)
    {
        for (Type t = type; t != null; t = t.BaseType)
        {
            System.Reflection.FieldInfo field = t.GetField(name, flags | System.Reflection.BindingFlags.DeclaredOnly);
            if (field != null)
            {
                return field;
            }
        }

        return null;
    }

    /// <summary>
    /// Uses the same upward walk as FindField, filtering GetProperties by name so that indexers are
    /// skipped and only parameterless properties are returned.
    /// </summary>
    private static System.Reflection.PropertyInfo FindProperty(Type type, string name, System.Reflection.BindingFlags flags)
    {
        for (Type t = type; t != null; t = t.BaseType)
        {
            System.Reflection.PropertyInfo property = t.GetProperties(flags | System.Reflection.BindingFlags.DeclaredOnly).FirstOrDefault(
                candidate => candidate.Name == name && candidate.GetIndexParameters().Length == 0);
            if (property != null)
            {
                return property;
            }
        }

        return null;
    }

    /// <summary>
    /// Tries arrays, then IList, then IDictionary, and only then a reflected `Item` property.
    /// Arrays and lists take the key through Convert.ToInt32, so a float key 2.7f reads element 3.
    /// </summary>
    private static object GetIndexed(object owner, object key)
    {
        if (owner is Array array)
        {
            return array.GetValue(Convert.ToInt32(key));
        }

        if (owner is System.Collections.IList list)
        {
            return list[Convert.ToInt32(key)];
        }

        if (owner is System.Collections.IDictionary dictionary)
        {
            return dictionary[MatchKey(dictionary, key)];
        }

        // Only the first index parameter is filled, so this reaches single-key indexers, with the
        // key converted to that parameter's type.
        System.Reflection.PropertyInfo indexer = owner.GetType().GetProperty("Item", InstanceMembers);
        if (indexer == null)
        {
            throw new InvalidOperationException(owner.GetType().Name + " has no indexer");
        }

        return indexer.GetValue(owner, new object[] { ConvertTo(key, indexer.GetIndexParameters()[0].ParameterType) });
    }

    /// <summary>
    /// Mirrors GetIndexed for arrays, lists and dictionaries, but there is no reflected-indexer
    /// branch, so other owners throw.
    /// </summary>
    private static void SetIndexed(object owner, object key, object value)
    {
        if (owner is Array array)
        {
            // The value is converted to the element type first, so `$a[0] = 3` on a float[] stores
            // 3f.
            array.SetValue(ConvertTo(value, array.GetType().GetElementType()), Convert.ToInt32(key));
            return;
        }

        if (owner is System.Collections.IList list)
        {
            // As in the array case, the value is converted first: for a generic list the first type
            // argument is the element type.
            list[Convert.ToInt32(key)] = ConvertTo(value, list.GetType().IsGenericType ? list.GetType().GetGenericArguments()[0] : typeof(object));
            return;
        }

        if (owner is System.Collections.IDictionary dictionary)
        {
            // The value is converted to the second generic argument, and the key goes through
            // MatchKey just as on a read.
            dictionary[MatchKey(dictionary, key)] = ConvertTo(value, dictionary.GetType().IsGenericType ? dictionary.GetType().GetGenericArguments()[1] : typeof(object));
            return;
        }

        throw new InvalidOperationException(owner.GetType().Name + " is not assignable by index");
    }

    /// <summary>An IDictionary's key type decides what the `[key]` value is converted to.</summary>
    private static object MatchKey(System.Collections.IDictionary dictionary, object key)
    {
        // For a Dictionary<long, string>, the key 5 parsed as an int becomes 5L here; a boxed int
        // would not match a long key.
        Type keyType = dictionary.GetType().IsGenericType
            ? dictionary.GetType().GetGenericArguments()[0]
            : typeof(object);
        return ConvertTo(key, keyType);
    }

    /// <summary>
    /// Throwing wrapper over TryConvert for places with one fixed target type. The message names
    /// the source type, or null.
    /// </summary>
    private static object ConvertTo(object value, Type target)
    {
        if (TryConvert(value, target, out object converted))
        {
            return converted;
        }

        throw new InvalidCastException("cannot convert " + (value == null ? "null" : value.GetType().Name) + " to " + target.Name);
    }

    /// <summary>
    /// Checks, in order, for null, an exact fit, an enum, a numeric and a string target. Anything
    /// else fails, so strings are never parsed into numbers and implicit operators are not used.
    /// </summary>
    private static bool TryConvert(object value, Type target, out object result)
    {
        result = null;
        // ref and out parameters report a ByRef type, and their element type is what the argument
        // must match.
        if (target.IsByRef)
        {
            target = target.GetElementType();
        }

        if (value == null)
        {
            // null fits any reference type and Nullable<T>, leaving the result null, but not a
            // plain value type such as int.
            return !target.IsValueType || Nullable.GetUnderlyingType(target) != null;
        }

        if (target.IsInstanceOfType(value))
        {
            result = value;
            return true;
        }

        if (target.IsEnum)
        {
            // Enum names match case-insensitively. An unknown name returns false instead of
            // throwing, so an overload search can move on.
            if (value is string name)
            {
                try
                {
                    result = Enum.Parse(target, name, true);
                    return true;
                }
                catch (ArgumentException)
                {
                    return false;
                }
            }

            if (IsNumber(value))
            {
                // Numbers pass through Int64 first, so 2.7f becomes 3 before Enum.ToObject, and
                // the result need not be a named member.
                result = Enum.ToObject(target, Convert.ToInt64(value));
                return true;
            }

            return false;
        }

        // Bool and char are excluded, so 1 never fills a bool or char parameter. Decimal is
        // allowed as a target even though IsNumber does not count it as a source.
        if (IsNumber(value) && (target.IsPrimitive || target == typeof(decimal)) && target != typeof(bool) && target != typeof(char))
        {
            try
            {
                // ChangeType rounds fractions to the nearest integer, with ties to even: 2.5f to
                // int gives 2 and 2.7f gives 3. TryBind rejects such results, but writes through
                // ConvertTo keep them.
                result = Convert.ChangeType(value, target, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (OverflowException)
            {
                // A value outside the target's range does not convert, and an overload search goes
                // on to the next candidate.
                return false;
            }

            return true;
        }

        if (target == typeof(string))
        {
            // Any non-null value fills a string target through its ToString, so the int 5 binds as
            // "5".
            result = value.ToString();
            return true;
        }

        return false;
    }

    private static bool IsNumber(object value)
    {
        // Only these eight boxed types count as numbers; decimal, sbyte, ushort and char do not.
        return value is int || value is float || value is double || value is long || value is short
            || value is byte || value is uint || value is ulong;
    }

    /// <summary>
    /// Constructors, including non-public ones, are tried in the order reflection lists them, and
    /// the first that binds wins. Invoke sorts its candidates, but this does not.
    /// </summary>
    private static object Construct(Type type, List<object> arguments)
    {
        // A struct usually has no reflected parameterless constructor, so `new Vector3()` takes
        // its zero value through Activator.
        if (arguments.Count == 0 && type.IsValueType)
        {
            return Activator.CreateInstance(type);
        }

        foreach (System.Reflection.ConstructorInfo constructor in type.GetConstructors(InstanceMembers))
        {
            if (TryBind(constructor.GetParameters(), arguments, out object[] bound))
            {
                return constructor.Invoke(bound);
            }
        }

        throw new System.MissingMethodException(type.FullName, ".ctor");
    }

    private static object Invoke(object owner, Type ownerType, string name, Type[] typeArguments, List<object> arguments)
    {
        // A call on a bare type passes a null owner and sees only static methods. On an instance,
        // static and instance methods are both candidates, and a static one is invoked with a null
        // target.
        System.Reflection.BindingFlags scope = owner == null ? StaticMembers : InstanceMembers | StaticMembers;

        List<System.Reflection.MethodInfo> methods = new List<System.Reflection.MethodInfo>();
        // Private methods of base classes are collected too. An override and its base declaration
        // can both appear, and the sort is stable, so the derived one comes first on ties.
        for (Type t = ownerType; t != null; t = t.BaseType)
        {
            methods.AddRange(t.GetMethods(scope | System.Reflection.BindingFlags.DeclaredOnly).Where(method => method.Name == name));
        }

        // Overloads are tried shortest-first so an optional parameter never shadows a real overload,
        // and among those, the ones taking more of the arguments' own types first, so Max(2, 3) is
        // the int overload and not the byte one.
        foreach (System.Reflection.MethodInfo candidate in methods.OrderBy(method => method.GetParameters().Length)
            .ThenByDescending(method => method.GetParameters().Zip(arguments, (parameter, argument) => parameter.ParameterType == argument?.GetType()).Count(same => same)))
        {
            System.Reflection.MethodInfo method = candidate;
            if (typeArguments != null)
            {
                // Explicit type arguments select only generic definitions of the same arity. There
                // is no inference, so without `<...>` every generic method is skipped.
                if (!method.IsGenericMethodDefinition || method.GetGenericArguments().Length != typeArguments.Length)
                {
                    continue;
                }

                method = method.MakeGenericMethod(typeArguments);
            }
            else if (method.IsGenericMethodDefinition)
            {
                continue;
            }

            if (TryBind(method.GetParameters(), arguments, out object[] bound))
            {
                return method.Invoke(method.IsStatic ? null : owner, bound);
            }
        }

        throw new System.MissingMethodException(ownerType.FullName, name + "/" + arguments.Count);
    }

    /// <summary>
    /// Fills one slot per parameter. On any failure bound stays null and the caller tries the next
    /// candidate. There is no params expansion, so more arguments than parameters always fails.
    /// </summary>
    private static bool TryBind(System.Reflection.ParameterInfo[] parameters, List<object> arguments, out object[] bound)
    {
        bound = null;
        if (arguments.Count > parameters.Length)
        {
            return false;
        }

        object[] values = new object[parameters.Length];
        for (int i = 0; i < parameters.Length; i++)
        {
            if (i < arguments.Count)
            {
                if (!TryConvert(arguments[i], parameters[i].ParameterType, out object converted))
                {
                    return false;
                }

                // A fraction does not bind to a whole-number parameter, so 2.5f is never rounded
                // into an int overload that is tried before the float one.
                if (IsNumber(converted) && !(converted is float || converted is double)
                    && Convert.ToDouble(converted) != Convert.ToDouble(arguments[i]))
                {
                    return false;
                }

                values[i] = converted;
            }
            else if (parameters[i].IsOptional)
            {
                // A parameter without a recorded default reports DBNull, and Type.Missing is
                // passed in its place, which Invoke treats as an omitted optional argument.
                values[i] = parameters[i].DefaultValue is DBNull ? System.Type.Missing : parameters[i].DefaultValue;
            }
            else
            {
                return false;
            }
        }

        bound = values;
        return true;
    }

    /// <summary>An l-value: a member or index that can be read back, or assigned.</summary>
    private class Reference
    {
        /// <summary>
        /// Null both for bare types and for static members reached through a type path, and Get and
        /// Set then search static members only.
        /// </summary>
        public object Owner;

        public Type OwnerType;
        /// <summary>
        /// True only for a bare type reference, where Member stays null and Get returns the Type
        /// itself.
        /// </summary>
        public bool IsStaticType;

        public string Member;
        public object IndexKey;
        public bool HasIndex;
        /// <summary>
        /// Marks an already computed result. Set refuses such a reference because its Member is
        /// null.
        /// </summary>
        public object Value;
        public bool HasValue;

        public static Reference OfValue(object value) => new Reference { Value = value, HasValue = true };

        public static Reference OfType(Type type) => new Reference { OwnerType = type, IsStaticType = true };

        /// <summary>
        /// A computed value comes first, then a bare type, then an index, then a member lookup. A
        /// field anywhere in the hierarchy is found before any property.
        /// </summary>
        public object Get()
        {
            if (HasValue)
            {
                return Value;
            }

            if (IsStaticType && Member == null)
            {
                return OwnerType;
            }

            if (HasIndex)
            {
                return GetIndexed(Owner, IndexKey);
            }

            System.Reflection.BindingFlags flags = Owner == null ? StaticMembers : InstanceMembers | StaticMembers;
            Type type = OwnerType;

            System.Reflection.FieldInfo field = FindField(type, Member, flags);
            if (field != null)
            {
                return field.GetValue(field.IsStatic ? null : Owner);
            }

            System.Reflection.PropertyInfo property = FindProperty(type, Member, flags);
            if (property != null)
            {
                // Whether the property is static comes from its getter, fetched with nonPublic
                // true so private getters count.
                return property.GetValue(property.GetGetMethod(true).IsStatic ? null : Owner, null);
            }

            throw new System.MissingMemberException(type.FullName, Member);
        }

        /// <summary>
        /// The value is converted to the member's declared type before the write, so assigning the
        /// int 1 to a float property stores 1f.
        /// </summary>
        public void Set(object value)
        {
            if (HasIndex)
            {
                SetIndexed(Owner, IndexKey, value);
                return;
            }

            if (Member == null)
            {
                throw new InvalidOperationException("cannot assign to this expression");
            }

            System.Reflection.BindingFlags flags = Owner == null ? StaticMembers : InstanceMembers | StaticMembers;

            System.Reflection.FieldInfo field = FindField(OwnerType, Member, flags);
            if (field != null)
            {
                field.SetValue(field.IsStatic ? null : Owner, ConvertTo(value, field.FieldType));
                return;
            }

            System.Reflection.PropertyInfo property = FindProperty(OwnerType, Member, flags);
            if (property != null)
            {
                property.SetValue(property.GetSetMethod(true).IsStatic ? null : Owner, ConvertTo(value, property.PropertyType), null);
                return;
            }

            throw new System.MissingMemberException(OwnerType.FullName, Member);
        }
    }

    /// <summary>
    /// Evaluates while it parses, with no separate syntax tree. position only moves forward through
    /// the one token list.
    /// </summary>
    private class Parser
    {
        private readonly List<Token> tokens;
        private int position;

        public Parser(List<Token> tokens)
        {
            this.tokens = tokens;
        }

        private Token Peek(int ahead = 0)
        {
            // Clamped to the last index, which Tokenize always fills with End, so any look-ahead
            // past the end sees End instead of throwing.
            int index = Math.Min(position + ahead, tokens.Count - 1);
            return tokens[index];
        }

        private bool IsSymbol(string symbol, int ahead = 0)
        {
            Token token = Peek(ahead);
            return token.Kind == TokenKind.Symbol && token.Value == symbol;
        }

        private bool Accept(string symbol)
        {
            if (!IsSymbol(symbol))
            {
                return false;
            }

            position++;
            return true;
        }

        private void Expect(string symbol)
        {
            if (!Accept(symbol))
            {
                throw new FormatException("expected '" + symbol + "' but found " + Peek());
            }
        }

        private string ExpectIdentifier()
        {
            Token token = Peek();
            if (token.Kind != TokenKind.Identifier)
            {
                throw new FormatException("expected a name but found " + token);
            }

            position++;
            return token.Value;
        }

        public object Statement()
        {
            // Three tokens of look-ahead tell `$name = ...` apart from a chain that merely starts
            // with `$name`. The assignment stores the value unconverted and returns it.
            if (IsSymbol("$") && Peek(1).Kind == TokenKind.Identifier && IsSymbol("=", 2))
            {
                position++;
                string name = ExpectIdentifier();
                Expect("=");
                object value = Expression();
                Variables[name] = value;
                return value;
            }

            // The chain's last link stays an unevaluated Reference, so one parse serves both
            // forms. `Time.timeScale` is read through Get, while `Time.timeScale = 0.5` sends 0.5f
            // to Set.
            Reference target = Chain();
            if (Accept("="))
            {
                object value = Expression();
                target.Set(value);
                // Returns the right-hand side as parsed, not the converted value that Set stored.
                return value;
            }

            // A read must use up every token, so `Time.timeScale )` fails with "unexpected
            // Symbol:)".
            if (Peek().Kind != TokenKind.End)
            {
                throw new FormatException("unexpected " + Peek());
            }

            return target.Get();
        }

        /// <summary>
        /// There are no operators, so an expression is just a chain read at once. Arguments, index
        /// keys and right-hand sides all come through here.
        /// </summary>
        private object Expression()
        {
            return Chain().Get();
        }

        /// <summary>
        /// Each loop step consumes one `.name`, `.name&lt;T&gt;(...)`, `.name(...)` or `[key]`. A
        /// step on an instance reads the previous link first, which runs any getter or call it
        /// holds, while a step on a bare type leaves it unevaluated.
        /// </summary>
        private Reference Chain()
        {
            Reference current = Primary();
            while (true)
            {
                if (Accept("."))
                {
                    string name = ExpectIdentifier();
                    Type[] typeArguments = null;
                    if (IsSymbol("<"))
                    {
                        // Only a call that follows makes use of these types.
                        typeArguments = TypeArguments();
                    }

                    if (Accept("("))
                    {
                        List<object> args = Arguments();
                        // Only a bare type gives a static call. Any other link, including a static
                        // member reached through a type path, is read first, and the method is
                        // looked up on that value's runtime type.
                        bool isStatic = current.IsStaticType && current.Member == null;
                        object owner = isStatic ? null : current.Get();
                        Type ownerType = isStatic ? current.OwnerType : (owner?.GetType());
                        if (!isStatic && owner == null)
                        {
                            throw new NullReferenceException("calling " + name + " on null");
                        }

                        current = Reference.OfValue(Invoke(owner, ownerType, name, typeArguments, args));
                    }
                    else if (current.IsStaticType && current.Member == null)
                    {
                        // `Outer.Inner` is a type path, not a member access.
                        Type nested = current.OwnerType.GetNestedType(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                        // A nested type name extends the type path. Anything else becomes a static
                        // member reference with a null Owner, to be read or written later.
                        current = nested != null
                            ? Reference.OfType(nested)
                            : new Reference { OwnerType = current.OwnerType, Member = name };
                    }
                    else
                    {
                        object owner = current.Get();
                        if (owner == null)
                        {
                            throw new NullReferenceException("reading " + name + " from null");
                        }

                        // OwnerType is the runtime type, so members of a derived object are found
                        // even when the previous member was declared as a base type.
                        current = new Reference { Owner = owner, OwnerType = owner.GetType(), Member = name };
                    }
                }
                else if (Accept("["))
                {
                    // The key is evaluated before the owner is read, so a call inside the brackets
                    // runs before the getter of the indexed member.
                    object key = Expression();
                    Expect("]");
                    object owner = current.Get();
                    current = new Reference { Owner = owner, OwnerType = owner.GetType(), IndexKey = key, HasIndex = true };
                }
                else
                {
                    break;
                }
            }

            return current;
        }

        /// <summary>Reads the `&lt;int,string&gt;` after a member access.</summary>
        private Type[] TypeArguments()
        {
            Expect("<");
            List<Type> types = new List<Type>();
            do
            {
                types.Add(TypeName());
            } while (Accept(","));

            Expect(">");
            return types.ToArray();
        }

        /// <summary>
        /// A dotted type name, taking in further dotted parts for as long as the longer name still resolves.
        /// </summary>
        private Type TypeName()
        {
            string name = ExpectIdentifier();
            Type found = ResolveType(name);
            // For `System.Collections.Generic.List`1`, no shorter prefix resolves, so parts keep
            // being absorbed until the full name does. For `Time.timeScale`, Time resolves but the
            // longer name does not, so `.timeScale` is left for Chain.
            while (IsSymbol(".") && Peek(1).Kind == TokenKind.Identifier)
            {
                string joined = name + "." + Peek(1).Value;
                Type nested = ResolveType(joined);
                // Once some prefix has resolved, an extension that does not resolve ends the name.
                // Until then, parts are absorbed anyway, as they may be namespace segments.
                if (nested == null && found != null)
                {
                    break;
                }

                position += 2;
                name = joined;
                found = nested;
            }

            if (found == null)
            {
                // When nothing resolved, the whole dotted run has already been consumed, so
                // `foo.bar` reports "unknown type foo.bar".
                throw new TypeLoadException("unknown type " + name);
            }

            return found;
        }

        /// <summary>
        /// Called with the `(` already consumed, so an immediate `)` gives an empty list.
        /// </summary>
        private List<object> Arguments()
        {
            List<object> arguments = new List<object>();
            if (Accept(")"))
            {
                return arguments;
            }

            do
            {
                arguments.Add(Expression());
            } while (Accept(","));

            Expect(")");
            return arguments;
        }

        /// <summary>
        /// A `$name` read here throws KeyNotFoundException at once when the variable was never set.
        /// </summary>
        private Reference Primary()
        {
            Token token = Peek();
            switch (token.Kind)
            {
                case TokenKind.Number:
                    position++;
                    return Reference.OfValue(ParseNumber(token.Value));
                case TokenKind.Text:
                    position++;
                    return Reference.OfValue(token.Value);
                case TokenKind.Symbol:
                    // Parentheses evaluate at once and wrap the result as a value, so
                    // `(Time.timeScale) = 1` is refused by Set.
                    if (token.Value == "(")
                    {
                        position++;
                        object inner = Expression();
                        Expect(")");
                        return Reference.OfValue(inner);
                    }

                    if (token.Value == "$")
                    {
                        position++;
                        string name = ExpectIdentifier();
                        if (!Variables.TryGetValue(name, out object variable))
                        {
                            throw new KeyNotFoundException("no variable $" + name);
                        }

                        return Reference.OfValue(variable);
                    }

                    break;
                case TokenKind.Identifier:
                    return IdentifierPrimary();
            }

            throw new FormatException("unexpected " + token);
        }

        /// <summary>
        /// The words null, true, false, typeof and new are matched first. Any other identifier must
        /// begin a type name, since `$` variables are the only local names.
        /// </summary>
        private Reference IdentifierPrimary()
        {
            switch (Peek().Value)
            {
                case "null":
                    position++;
                    return Reference.OfValue(null);
                case "true":
                    position++;
                    return Reference.OfValue(true);
                case "false":
                    position++;
                    return Reference.OfValue(false);
                case "typeof":
                    position++;
                    Expect("(");
                    Type visited = TypeName();
                    Expect(")");
                    return Reference.OfValue(visited);
                case "new":
                    position++;
                    Type created = TypeName();
                    Expect("(");
                    // The type is resolved before the arguments are evaluated, and Construct then
                    // picks the constructor.
                    return Reference.OfValue(Construct(created, Arguments()));
            }

            return Reference.OfType(TypeName());
        }

        /// <summary>
        /// A suffix decides the type: 2f is a float, 2d a double and 3L a long. Without one, a dot
        /// or e gives a float, so 0.1 is a float, and anything else is an int, with 3000000000
        /// throwing OverflowException.
        /// </summary>
        private static object ParseNumber(string text)
        {
            if (text.EndsWith("f"))
            {
                return float.Parse(text.TrimEnd('f'), System.Globalization.CultureInfo.InvariantCulture);
            }

            if (text.EndsWith("d"))
            {
                return double.Parse(text.TrimEnd('d'), System.Globalization.CultureInfo.InvariantCulture);
            }

            if (text.EndsWith("L"))
            {
                return long.Parse(text.TrimEnd('L'), System.Globalization.CultureInfo.InvariantCulture);
            }

            if (text.Contains(".") || text.Contains("e"))
            {
                return float.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
            }

            return int.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
