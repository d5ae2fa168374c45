/*
 * Loads one demo script into a fresh engine for each test and checks its behaviour through the
 * recording host. Covered are direct alias calls, events filtered by pattern, channel and user
 * level, raw lines run as if from a file, timers that keep their setting context, all-or-nothing
 * loading and a statement budget per command.
 */
using TorreTia.Scripting;

namespace TorreTia.Tests.Scripting;

public class ScriptEngineTests
{
    private const string Script = """
        ; aliases, events and a raw numeric
        alias square {
          return $calc($1 * $1)
        }
        alias greet {
          var %who = $1
          if (%who == $null) {
            %who = stranger
          }
          echo Hello, $upper(%who) $+ ! 7 squared is $square(7)
        }
        alias later {
          timerping 2 1.5 msg $chan pong $nick
        }
        on *:TEXT:*hello*:#:{
          msg $chan hi $nick $+ , you said: $1-
        }
        on 5:TEXT:*:#ops:{
          echo op $nick
        }
        raw 001:*:{
          echo connected as $me ( $+ $numeric $+ ): $1-
        }
        """;

    private readonly RecordingScriptHost _host = new();
    private readonly ScriptEngine _engine;

    public ScriptEngineTests()
    {
        // The host needs the engine to capture timer contexts, so it is wired up before the script
        // loads.
        _engine = new ScriptEngine(_host);
        _host.Engine = _engine;
        _engine.LoadScript(Script, "demo.tia");
    }

    [Fact]
    public void RunCommand_RunsAliasWithArgumentsAndReturnsItsValue()
    {
        Assert.Equal("49", _engine.RunCommand("square", ["7"]));
        // A leading slash is accepted. Called with no argument, greet falls back to stranger
        // because $1 is $null, and $+ joins its neighbours without a space.
        _engine.RunCommand("/greet", ["bob"]);
        _engine.RunCommand("greet");
        Assert.Equal(["echo Hello, BOB! 7 squared is 49", "echo Hello, STRANGER! 7 squared is 49"], _host.Log);
        Assert.Equal("demo.tia", _engine.GetAliasSourceFile("greet"));
    }

    [Fact]
    public void FireEvent_RunsOnlyMatchingHandlersTheUserMayUse()
    {
        var denied = new List<int>();
        _engine.FireEvent("TEXT", "well hello", ["well", "hello"], "bob", "#test");
        _engine.FireEvent("TEXT", "nothing here", ["nothing", "here"], "bob", "#test");
        // Bob is given no level, so the level-5 handler on #ops refuses him and the callback
        // receives 5. The hello handler does not fire because hi lacks that word.
        _engine.FireEvent("TEXT", "hi", ["hi"], "bob", "#ops", onAccessDenied: e => denied.Add(e.Level));
        _engine.FireEvent("TEXT", "hi", ["hi"], "carol", "#ops", userAccessLevel: 5);
        _engine.FireEvent("RAW:001", "Welcome", ["Welcome", "tia"], "irc.test", null, eventNumeric: 1);

        Assert.Equal(["msg #test hi bob, you said: well hello", "echo op carol", "echo connected as tia (001): Welcome tia"], _host.Log);
        Assert.Equal([5], denied);
    }

    [Fact]
    public void RunRawCommand_RunsOneLineAsIfFromTheGivenFile()
    {
        var file = Path.Combine(Path.GetTempPath(), "scripts", "menu.tia");
        _engine.RunRawCommand("msg #c $upper(ok) $scriptdir $square(3)", file);
        // $scriptdir gives the given file's directory with a trailing separator, and aliases from
        // demo.tia can be called from any file.
        Assert.Equal($"msg #c OK {Path.GetDirectoryName(file)}{Path.DirectorySeparatorChar} 9", Assert.Single(_host.Log));
    }

    [Fact]
    public void Timer_IsSetThroughHostAndRunsLaterUnderCapturedContext()
    {
        _engine.RunCommand("later", nick: "bob", channel: "#a");
        var timer = Assert.Single(_host.Timers);
        Assert.Equal(("ping", 2, 1.5, "msg $chan pong $nick", "demo.tia"), (timer.Name, timer.Reps, timer.Interval, timer.Command, timer.File));

        // This event sets a newer nick and channel. The timer must still use bob and #a, yet the
        // raw command afterwards sees carol and #b.
        _engine.FireEvent("TEXT", "hello", ["hello"], "carol", "#b");
        _host.Log.Clear();
        _engine.RunTimerCommand(timer.Command, timer.File, timer.Context);
        _engine.RunRawCommand("echo $nick $chan");

        Assert.Equal(["msg #a pong bob", "echo carol #b"], _host.Log);
    }

    [Fact]
    public void LoadScript_ParseErrorLeavesEngineAsItWas()
    {
        // The script is valid up to bad-name. The test checks that the alias and the handler
        // parsed before the error are not kept.
        Assert.Throws<ScriptParseException>(() => _engine.LoadScript("alias fresh {\n return 1\n}\non *:TEXT:*:#:{\n echo x\n}\nalias bad-name {\n}", "bad.tia"));

        Assert.False(_engine.HasAlias("fresh"));
        _engine.FireEvent("TEXT", "hello", ["hello"], "bob", "#c");
        Assert.Equal(["msg #c hi bob, you said: hello"], _host.Log);
    }

    [Fact]
    public void RunCommand_EachTypedAliasStartsAFreshStatementBudget()
    {
        _engine.LoadScript("alias sum {\n var %i = 0\n var %t = 0\n while (%i < 1000) {\n inc %i\n inc %t %i\n }\n return %t\n}");
        // Each call runs a 1000-step loop and returns 1000 × 1001 / 2 = 500500. All hundred calls
        // must succeed, so the budget cannot carry over from one call to the next.
        for (var call = 0; call < 100; call++) Assert.Equal("500500", _engine.RunCommand("sum"));
    }

    [Fact]
    public void RunCommand_UnknownAliasThrows()
        => Assert.Throws<ScriptRuntimeException>(() => _engine.RunCommand("nosuch a b"));
}
