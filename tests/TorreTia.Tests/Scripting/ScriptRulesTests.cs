/*
 * Checks single script rules by echoing one expression through a bare engine and reading the one
 * echoed line back. The rules covered are arithmetic, token picking, conditional values, isin,
 * hash-table search, variable scope, timer parsing and paired identifiers. The hash-table tests
 * start from the three items AddFruit adds.
 */
using TorreTia.Scripting;

namespace TorreTia.Tests.Scripting;

public class ScriptRulesTests
{
    private readonly RecordingScriptHost _host = new();
    private readonly ScriptEngine _engine;

    public ScriptRulesTests()
    {
        _engine = new ScriptEngine(_host);
        _host.Engine = _engine;
    }

    /// <summary>Runs "echo text" as a raw command and gives what was echoed.</summary>
    private string Eval(string text)
    {
        _host.Log.Clear();
        _engine.RunRawCommand("echo " + text);
        // Assert.Single fails if anything else was echoed, which the $iif test relies on.
        return Assert.Single(_host.Log)["echo ".Length..];
    }

    private void AddFruit()
    {
        // -m creates the table, and the items go in as apple, apricot, banana, the order the index
        // lookups expect.
        _engine.RunRawCommand("hadd -m fruit apple 1");
        _engine.RunRawCommand("hadd fruit apricot 2");
        _engine.RunRawCommand("hadd fruit banana 3");
    }

    /// <summary>
    /// Multiplication binds tighter than addition, and subtraction groups from the left (10 - 2 - 3
    /// = 5). Division is not truncated, and a leading minus negates.
    /// </summary>
    [Theory]
    [InlineData("$calc(2 + 3 * 4)", "14")]
    [InlineData("$calc((2 + 3) * 4)", "20")]
    [InlineData("$calc(10 - 2 - 3)", "5")]
    [InlineData("$calc(7 / 2)", "3.5")]
    [InlineData("$calc(-3 + 1)", "-2")]
    public void Calc_FollowsPrecedenceAndAssociativity(string text, string expected)
        => Assert.Equal(expected, Eval(text));

    [Fact]
    public void Calc_DivisionByZeroIsAScriptError()
        => Assert.Throws<ScriptRuntimeException>(() => Eval("$calc(1 / 0)"));

    /// <summary>
    /// Positions count from 1, and negative ones count from the end. N- runs to the end, and a
    /// range is rejoined with its separator. The separator is given as a character code: 46 for the
    /// dot, 32 for the space. A missing or empty position gives an empty result.
    /// </summary>
    [Theory]
    [InlineData("$gettok(a.b.c,2,46)", "b")]
    [InlineData("$gettok(a.b.c,-1,46)", "c")]
    [InlineData("$gettok(a.b.c,2-,46)", "b.c")]
    [InlineData("$gettok(a b c,1-2,32)", "a b")]
    [InlineData("$gettok(a.b.c,5,46)", "")]
    [InlineData("$gettok(a.b.c,,46)", "")]
    public void Gettok_SelectsTokensByPositionOrRange(string text, string expected)
        => Assert.Equal(expected, Eval(text));

    [Theory]
    [InlineData("$iif(1,yes,no)", "yes")]
    [InlineData("$iif(0,yes,no)", "no")]
    [InlineData("$iif($null,yes)", "")]
    [InlineData("$iif($isodd(3),odd,even)", "odd")]
    public void Iif_PicksBranchByTruth(string text, string expected)
        => Assert.Equal(expected, Eval(text));

    [Fact]
    public void Iif_EvaluatesOnlyTheChosenBranchAndNeedsTwoParts()
    {
        _engine.LoadScript("alias boom {\n echo boom\n}");
        // If $boom ran, its echo would add a second log line and fail Eval's single-line check.
        Assert.Equal("ok", Eval("$iif(1,ok,$boom)"));
        Assert.Throws<ScriptRuntimeException>(() => Eval("$iif(1)"));
    }

    [Theory]
    [InlineData("+ov", "yes")]
    [InlineData("+v", "no")]
    public void Isin_TakesAPlusModeAsTheLeftOperand(string modes, string expected)
    {
        // The leading plus in +o is part of the operand, which is found inside +ov.
        _engine.LoadScript("alias hasop {\n if (+o isin $1) {\n return yes\n }\n return no\n}");
        Assert.Equal(expected, _engine.RunCommand("hasop", [modes]));
    }

    /// <summary>
    /// Index 0 gives a count, and N picks the Nth item. Wildcard search ignores case, r takes a
    /// regex and an invalid one gives an empty result. .data searches the values, so 3 finds
    /// banana.
    /// </summary>
    [Theory]
    [InlineData("$hget(fruit,apple)", "1")]
    [InlineData("$hget(fruit,0)", "3")]
    [InlineData("$hget(fruit,2).item", "apricot")]
    [InlineData("$hget(fruit,2).data", "2")]
    [InlineData("$hfind(fruit,ap*)", "apple")]
    [InlineData("$hfind(fruit,AP*,2)", "apricot")]
    [InlineData("$hfind(fruit,ap*,0)", "2")]
    [InlineData("$hfind(fruit,banana,1,n)", "banana")]
    [InlineData("$hfind(fruit,^b,1,r)", "banana")]
    [InlineData("$hfind(fruit,[,1,r)", "")]
    [InlineData("$hfind(fruit,3,1).data", "banana")]
    [InlineData("$hfind(nosuch,*)", "")]
    public void HashTables_GetAndFindItems(string text, string expected)
    {
        AddFruit();
        Assert.Equal(expected, Eval(text));
    }

    [Fact]
    public void HashTables_WildcardSwitchesMatchNamesAgainstThePattern()
    {
        AddFruit();
        // -w treats the name as a wildcard. ap* removes apple and apricot, zz* frees nothing, and
        // FR* frees fruit despite the case.
        _engine.RunRawCommand("hdel -w fruit ap*");
        Assert.Equal("1 3", Eval("$hget(fruit,0) $hget(fruit,banana)"));
        _engine.RunRawCommand("hfree -w zz*");
        Assert.Equal("1", Eval("$hget(fruit,0)"));
        _engine.RunRawCommand("hfree -w FR*");
        Assert.Equal("", Eval("$hget(fruit,0)"));
    }

    [Fact]
    public void Variables_LocalsShadowGlobalsAndVarListsBoth()
    {
        _engine.RunRawCommand("set %ga 1");
        _engine.LoadScript("""
            alias vars {
              var %gb = 2
              %gc = 3
              if ($var(%gb,1).value == 2) {
                echo three
              }
              return $var(%g*,0) $var(%g*,1) $var(%g*,3).value [ $+ $var(%zz*,1) $+ ]
            }
            """);

        // Inside the alias, the local %gb is listed before %ga and %gc. After the alias returns
        // only %ga and %gc remain, so an assignment without var makes a global.
        Assert.Equal("3 %gb 3 []", _engine.RunCommand("vars"));
        Assert.Equal("echo three", Assert.Single(_host.Log));
        Assert.Equal("2 %gc", Eval("$var(%g*,0) $var(%g*,2)"));
    }

    /// <summary>
    /// The name may be joined to timer or given separately. -m reads milliseconds, so 1500 becomes
    /// 1.5 seconds. The command keeps its spacing and is not evaluated.
    /// </summary>
    [Theory]
    [InlineData("timerbeat 3 1.5 echo tick", "beat", 3, 1.5, "echo tick")]
    [InlineData("timer -m 2 1500 echo a  b", null, 2, 1.5, "echo a  b")]
    [InlineData("timer beat 0 2 msg #c hi", "beat", 0, 2.0, "msg #c hi")]
    public void Timer_ReadsNameRepetitionsIntervalAndCommand(string line, string? name, int reps, double interval, string command)
    {
        _engine.RunRawCommand(line);
        var timer = Assert.Single(_host.Timers);
        Assert.Equal((name, reps, interval, command), (timer.Name, timer.Reps, timer.Interval, timer.Command));
    }

    /// <summary>
    /// $rgb clamps 300 to 255, and 1 + 2*256 + 255*65536 = 16712193. $longip gives 1*16777216 +
    /// 2*65536 + 3*256 + 4 = 16909060, and bit 3 has the value 4.
    /// </summary>
    [Theory]
    [InlineData("$isodd(3) $iseven(3)", "1 0")]
    [InlineData("$sin(90).deg $asin(1).deg", "1 90")]
    [InlineData("$min(4,2,9) $max(4,2,9)", "2 9")]
    [InlineData("$biton(0,3) $bitoff(4,3)", "4 0")]
    [InlineData("$reptok(a.B.c,b,X,46) $reptokcs(a.B.c,b,X,46)", "a.X.c a.B.c")]
    [InlineData("$longip(1.2.3.4) $longip(16909060) [ $+ $longip(1.2.3) $+ ]", "16909060 1.2.3.4 []")]
    [InlineData("$rgb(1,2,300) $rgb(16712193)", "16712193 1,2,255")]
    public void Identifiers_PairedFormsGiveOppositeResults(string text, string expected)
        => Assert.Equal(expected, Eval(text));
}
