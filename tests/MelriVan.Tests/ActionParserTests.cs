/*
 * Drives ActionParser.ParseStep with one JSON object per step and checks what it writes into an
 * ActionStep for each step kind. A null return means the step parsed. On bad input the method
 * returns a message, which the second test compares against the expected prefix string joined with
 * the offending value or the limit.
 */
using System.Text.Json;
using App.Models;
using Xunit;
using U = Localization.UiStrings;

namespace MelriVan.Tests;

public class ActionParserTests
{
    /// <summary>
    /// Serialises the pairs as a dictionary and parses them back, so each value reaches ParseStep
    /// as the JSON type System.Text.Json writes for it; ToDictionary throws if a key is repeated.
    /// </summary>
    static string? Parse(ActionParser.ActionStep item, params (string key, object value)[] fields) =>
        ActionParser.ParseStep(JsonDocument.Parse(JsonSerializer.Serialize(fields.ToDictionary(f => f.key, f => f.value))).RootElement, item);

    [Fact]
    public void EachStepKindParses()
    {
        var tap = new ActionParser.ActionStep();
        Assert.Null(Parse(tap, (U.ftn(), U.ftp()), (U.ekl(), 0.25), (U.ftx(), 0.75), (U.ftz(), 5000), (U.fva(), 2)));
        // The 5000 given under U.ftz() comes back as a HoldMs of 2000, and the other three values
        // come back unchanged.
        Assert.Equal((0.25, 0.75, 2000, 2), (tap.StartX, tap.StartY, tap.HoldMs, tap.FingerId));

        var swipe = new ActionParser.ActionStep();
        Assert.Null(Parse(swipe, (U.ftn(), U.ftr()), (U.fub(), 0.1), (U.fud(), 0.2), (U.fuf(), 0.3), (U.fuh(), 0.4), (U.fuj(), 99)));
        // The Speed given as 99 reads back as 10, and Humanize is true even though no field set
        // it.
        Assert.Equal((0.3, 0.4, 10, true), (swipe.EndX, swipe.EndY, swipe.Speed, swipe.Humanize));

        var text = new ActionParser.ActionStep();
        Assert.Null(Parse(text, (U.ftn(), U.epr()), (U.epr(), "Hi!")));
        // Three characters give three (usage, flag) pairs: the flag is true for 'H' and '!' and
        // false for 'i'.
        Assert.Equal(new (byte, bool)[] { (0x0B, true), (0x0C, false), (0x1E, true) }, text.Chars);

        var combo = new ActionParser.ActionStep();
        Assert.Null(Parse(combo, (U.ftn(), U.ftt()), (U.fuq(), U.frj() + "+A")));
        // The combo U.frj()+"+A" yields two modifier bytes and one main usage.
        Assert.Equal(new byte[] { 0xE0, 0xE1 }, combo.Modifiers);
        Assert.Equal(0x04, combo.MainUsage);

        var sys = new ActionParser.ActionStep();
        Assert.Null(Parse(sys, (U.ftn(), U.ftu()), (U.ftq(), U.fss())));
        Assert.Equal(17, sys.SysCode);

        var key = new ActionParser.ActionStep();
        Assert.Null(Parse(key, (U.ftn(), U.ftq()), (U.fuw(), 0x28), (U.fsp(), false)));
        Assert.Equal(((byte)0x28, false), (key.Usage, key.Down));

        var wait = new ActionParser.ActionStep();
        Assert.Null(Parse(wait, (U.ftn(), U.fts()), (U.eub(), 250)));
        Assert.Equal(250, wait.Ms);

        var release = new ActionParser.ActionStep();
        // Kind is normalised, so a leading space and the upper-case form still give a Kind equal
        // to U.ftv().
        Assert.Null(Parse(release, (U.ftn(), " " + U.ftv().ToUpperInvariant())));
        Assert.Equal(U.ftv(), release.Kind);
    }

    [Fact]
    public void ErrorPathsReturnTheirMessages()
    {
        Assert.Equal(U.fuz() + "jump", Parse(new(), (U.ftn(), "jump")));
        Assert.Equal(U.fus() + U.fth() + "hyper", Parse(new(), (U.ftn(), U.ftt()), (U.fuq(), "hyper+c")));
        // Naming the same token twice in a combo is refused with its own message.
        Assert.Equal(U.fus() + U.ftj(), Parse(new(), (U.ftn(), U.ftt()), (U.fuq(), U.frj() + "+" + U.frj())));
        // 129 characters exceeds MaxTextLen, and the message embeds that limit.
        Assert.Equal(U.fun() + ActionParser.MaxTextLen + U.ejx(), Parse(new(), (U.ftn(), U.epr()), (U.epr(), new string('a', 129))));
        // A character the parser can't map is refused, and the message names that character.
        Assert.Equal(U.fuo() + "é" + U.fup(), Parse(new(), (U.ftn(), U.epr()), (U.epr(), "é")));
        Assert.Equal(U.fuy() + ActionParser.MaxWaitMs + U.ejx(), Parse(new(), (U.ftn(), U.fts()), (U.eub(), 10001)));
        // Both 10001 and 0 fall outside the allowed wait and give the same message, so the range
        // excludes zero.
        Assert.Equal(U.fuy() + ActionParser.MaxWaitMs + U.ejx(), Parse(new(), (U.ftn(), U.fts()), (U.eub(), 0)));
        // An x of 0.5 passes, but a y of 1.5 falls outside the normalised range and gives its own
        // message.
        Assert.Equal(U.fty(), Parse(new(), (U.ftn(), U.ftp()), (U.ekl(), 0.5), (U.ftx(), 1.5)));
    }
}
