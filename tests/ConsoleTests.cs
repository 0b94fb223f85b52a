/*
 * Exercises the in-process console through xUnit. Evaluator.Run takes one expression string and
 * binds it against the static members of Target and other loaded types; Commands.Execute takes the
 * colon commands and plain expressions; LogBuffer captures Debug.Log output. Both test classes are
 * in the "in process" collection, so xUnit does not run them in parallel. That matters because
 * they share static state: the fields on Target, the evaluator's variables and the log buffer.
 * Statements within a method build on each other, for example Count is set to 5 and then read
 * back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NebulaLamb;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>What the evaluator reaches: statics, overloads, indexers, a nested type and an enum.</summary>
public class Target
{
    /// <summary>
    /// Static state shared by every test. One test sets it to 5. Another expects assigning a string
    /// to it to fail conversion.
    /// </summary>
    public static int Count;
    public static string Name { get; set; } = "start";
    /// <summary>
    /// Left null so that reading its Length reaches the evaluator's null-member error.
    /// </summary>
    public static string Empty;
    public static List<int> List = new List<int> { 1, 2, 3 };
    public static int[] Array = { 4, 5 };
    public static Dictionary<byte, string> Map = new Dictionary<byte, string> { { 7, "seven" } };
    /// <summary>
    /// Starts at the enum default. The member test assigns it both from a lower-case name ("friday"
    /// gives Friday) and from an integer (2 gives Tuesday).
    /// </summary>
    public static DayOfWeek Day;
    /// <summary>
    /// Private and readonly. The member test expects the evaluator to read it anyway.
    /// </summary>
    static readonly string secret = "hidden";
    public float X;

    public Target() { }
    /// <summary>
    /// `new Tests.Target(2)` binds here, with the int argument converted to float.
    /// </summary>
    public Target(float x) { X = x; }

    /// <summary>
    /// Together with the next overload, this checks overload choice. `Describe(2)` must pick this
    /// int version. `Describe("x")` must pick the string version and fill in the default suffix,
    /// giving "x!".
    /// </summary>
    public static string Describe(int value) => "int " + value;
    public static string Describe(string value, string suffix = "!") => value + suffix;
    /// <summary>
    /// `Half(3)` converts 3 to float and gives 1.5f. `Half(1, 2)` matches no overload, and the
    /// error is expected to contain "Half/2", the name and the argument count.
    /// </summary>
    public static float Half(float value) => value / 2;
    /// <summary>
    /// Reached with an explicit type argument, as `Echo&lt;int&gt;(4)`.
    /// </summary>
    public static T Echo<T>(T value) => value;
    /// <summary>
    /// Lets the commands test check that a failing call is reported by this
    /// InvalidOperationException.
    /// </summary>
    public static void Throw() => throw new InvalidOperationException("boom");

    /// <summary>
    /// Reached in expressions as Tests.Target.Inner. The :types command lists it by its reflection
    /// name, Target+Inner.
    /// </summary>
    public class Inner
    {
        public static string Kind = "inner";
    }
}

[Collection("in process")]
public class EvaluatorTests
{
    [Fact]
    public void Literals_become_int_float_long_double_string_bool_and_null()
    {
        // The literal rules traced: "1.5" gives a float, not a double as in C#; "1e5" also gives a
        // float, 100000f; the suffix L gives a long and d gives a double; the escaped quote stays
        // inside the string.
        Assert.Equal(new object[] { -4, 1.5f, 2L, 3d, 100000f, "a\"b", true, null },
            new[] { "-4", "1.5", "2L", "3d", "1e5", "\"a\\\"b\"", "true", "null" }.Select(Evaluator.Run));
    }

    [Fact]
    public void Members_and_calls_bind_with_conversions_and_overloads()
    {
        // An assignment returns the value it stored.
        Assert.Equal(5, Evaluator.Run("Tests.Target.Count = 5"));
        Assert.Equal(5, Evaluator.Run("Tests.Target.Count"));
        // The int 12 is converted to the string "12" for a string property.
        Evaluator.Run("Tests.Target.Name = 12");
        Assert.Equal("12", Target.Name);
        Assert.Equal("hidden", Evaluator.Run("Tests.Target.secret"));
        Assert.Equal(1.5f, Evaluator.Run("Tests.Target.Half(3)"));
        Assert.Equal("int 2", Evaluator.Run("Tests.Target.Describe(2)"));
        // 3.5 is a float literal and 3 an int, so the float overload of Max is chosen and gives
        // 3.5f. On the next line a long and an int pick the long overload.
        Assert.Equal(3.5f, Evaluator.Run("System.Math.Max(3.5, 3)"));
        Assert.Equal(3000000000L, Evaluator.Run("System.Math.Max(3000000000L, 2)"));
        Assert.Equal("x!", Evaluator.Run("Tests.Target.Describe(\"x\")"));
        Assert.Equal(4, Evaluator.Run("Tests.Target.Echo<int>(4)"));
        // Members are also read on literal instances, not only on static paths.
        Assert.Equal(3, Evaluator.Run("\"abc\".Length"));
        Assert.Equal("inner", Evaluator.Run("Tests.Target.Inner.Kind"));
        Evaluator.Run("Tests.Target.Day = \"friday\"");
        Assert.Equal(DayOfWeek.Friday, Target.Day);
        Evaluator.Run("Tests.Target.Day = 2");
        Assert.Equal(DayOfWeek.Tuesday, Target.Day);
    }

    [Fact]
    public void Indexing_new_typeof_and_variables()
    {
        // List and array indexers read by position; the dictionary indexer reads by key (7).
        Assert.Equal(2, Evaluator.Run("Tests.Target.List[1]"));
        // Stores 9.2f into an int array, and the array then holds 9. The next line's dictionary
        // set adds key 8, which did not exist before.
        Evaluator.Run("Tests.Target.Array[0] = 9.2f");
        Assert.Equal(9, Target.Array[0]);
        Assert.Equal("seven", Evaluator.Run("Tests.Target.Map[7]"));
        Evaluator.Run("Tests.Target.Map[8] = \"eight\"");
        Assert.Equal("eight", Target.Map[8]);
        // The long 3L is accepted by the List<int> indexer. The int 9 is stored as the string "9"
        // in the byte-to-string map.
        Evaluator.Run("Tests.Target.List[2] = 3L");
        Evaluator.Run("Tests.Target.Map[9] = 9");
        Assert.Equal("9", Target.Map[9]);

        // Vector3 is found without its namespace.
        Assert.Equal(default(Vector3), Evaluator.Run("new Vector3()"));
        Assert.Equal(typeof(Target.Inner), Evaluator.Run("typeof(Tests.Target.Inner)"));
        // An open generic type is named with a backtick and its arity.
        Assert.Equal(typeof(List<>), Evaluator.Run("typeof(System.Collections.Generic.List`1)"));
        // Variables start with $, are created by assignment and keep their value across Run calls.
        // Nested parentheses around them are accepted, as two lines below shows.
        Evaluator.Run("$t = new Tests.Target(2)");
        Assert.Equal(2f, Evaluator.Run("$t.X"));
        Evaluator.Run("$t.X = 4");
        Assert.Equal(4f, Evaluator.Run("(($t)).X"));
    }

    [Fact]
    public void Errors_name_what_went_wrong()
    {
        // Each failure has its own exception type. The messages are checked exactly, or by their
        // start, so changing their wording breaks these assertions.
        Assert.Equal("unknown type nope.x", Assert.Throws<TypeLoadException>(() => Evaluator.Run("nope.x")).Message);
        Assert.Throws<MissingMemberException>(() => Evaluator.Run("Tests.Target.Nothing"));
        Assert.Equal("no variable $gone", Assert.Throws<KeyNotFoundException>(() => Evaluator.Run("$gone")).Message);
        // Two operands with no operator between them are rejected at the second token. The message
        // names the token's kind and text, here Number:5.
        Assert.StartsWith("unexpected Number:5", Assert.Throws<FormatException>(() => Evaluator.Run("Tests.Target.Count 5")).Message);
        Assert.StartsWith("expected ')'", Assert.Throws<FormatException>(() => Evaluator.Run("Tests.Target.Half(1")).Message);
        Assert.Equal("reading Length from null", Assert.Throws<NullReferenceException>(() => Evaluator.Run("Tests.Target.Empty.Length")).Message);
        Assert.Contains("Half/2", Assert.Throws<MissingMethodException>(() => Evaluator.Run("Tests.Target.Half(1, 2)")).Message);
        Assert.Equal("cannot convert String to Int32", Assert.Throws<InvalidCastException>(() => Evaluator.Run("Tests.Target.Count = \"x\"")).Message);
    }
}

[Collection("in process")]
public class CommandsTests
{
    [Fact]
    public void Log_takes_a_count_a_filter_both_or_clear()
    {
        // Clear follows Attach so that entries logged by earlier tests do not change the counts
        // below.
        LogBuffer.Attach();
        LogBuffer.Clear();
        for (int i = 0; i < 70; i++) Debug.Log("entry " + i + (i % 2 == 0 ? " even" : ""));
        // 70 entries are logged, numbered 0 to 69; even ones end with " even". A bare ":log" gives
        // 60 lines. ":log 1" gives only the newest, entry 69. "EVEN" matches the 35 even entries
        // regardless of case. "2 even" gives the last two matches, 66 and 68, oldest first, each
        // prefixed "[Log] ".
        Assert.Equal(60, Commands.Execute(":log").Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
        Assert.Equal("[Log] entry 69\n", Commands.Execute(":log 1"));
        Assert.Equal(35, Commands.Execute(":log EVEN").Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
        Assert.Equal("[Log] entry 66 even\n[Log] entry 68 even\n", Commands.Execute(":log 2 even"));
        Assert.Equal("cleared", Commands.Execute(":log clear"));
        Assert.Equal("", Commands.Execute(":log"));
    }

    [Fact]
    public void Objects_are_found_listed_and_described()
    {
        // A parent with one child plus a separate inactive object. :find must report the child by
        // its slash path and must also find the inactive one.
        var parent = new GameObject("CommandsParent");
        new GameObject("CommandsChild").transform.SetParent(parent.transform, false);
        var hidden = new GameObject("CommandsHidden");
        hidden.SetActive(false);
        try
        {
            // The variable is set without the $, but commands refer to it as $parent.
            Evaluator.SetVariable("parent", parent);
            Assert.Contains("CommandsParent/CommandsChild active=True id=", Commands.Execute(":find commandschild"));
            Assert.Contains("CommandsHidden active=False", Commands.Execute(":find CommandsHidden"));
            Assert.Equal("CommandsChild active=True\n", Commands.Execute(":children $parent"));
            // A fresh GameObject has only its Transform.
            Assert.Equal("UnityEngine.Transform\n", Commands.Execute(":components $parent"));
            Assert.Equal("not a GameObject or Component", Commands.Execute(":components 3"));
            // The member filter ignores case. A default parameter value is shown as "suffix=!".
            Assert.Contains("method static String Describe(String value, String suffix=!)", Commands.Execute(":members Tests.Target describe"));
            Assert.Equal("unknown type Nope", Commands.Execute(":members Nope"));
            Assert.Contains("  X = 2  (Single)", Commands.Execute(":dump new Tests.Target(2)"));
            // A line without a colon is evaluated and described: for a list, its type name and
            // count, then each item as [index], value and type name.
            Assert.StartsWith("List`1 count=3\n  [0] 1  (Int32)", Commands.Execute("Tests.Target.List"));
            Assert.Contains("Tests.Target+Inner  [Tests]", Commands.Execute(":types Target+Inn"));
            Assert.Equal("no session", Commands.Execute(":session"));
            Assert.Equal("unknown command :what", Commands.Execute(":what now"));
        }
        finally
        {
            UnityEngine.Object.Destroy(parent);
            UnityEngine.Object.Destroy(hidden);
        }
        // Called after the finally block has destroyed parent, while the reference still points at
        // it. Describe must name it as destroyed rather than describe it as a live object.
        Assert.Equal("null (destroyed GameObject)", Commands.Describe(parent, 1));
    }

    [Fact]
    public void A_failing_call_is_reported_by_its_own_exception()
    {
        // ThrowsAny accepts whatever exception type escapes Execute. Unwrap must reach the thrown
        // InvalidOperationException and begin with its type name and message.
        var error = Assert.ThrowsAny<Exception>(() => Commands.Execute("Tests.Target.Throw()"));
        Assert.StartsWith("InvalidOperationException: boom\n", DevConsole.Unwrap(error));
    }
}
