/*
 * Checks that A11yTree turns a window answer into a node tree with the display size and a flat
 * AllNodes list. It then checks that pruning drops nodes that are off the display or have zero
 * size, and that nodes are matched by bounds, class and text. A second test covers error answers
 * and an element with no value.
 */
using System.Text.Json;
using MelriVan.Models;
using Xunit;

namespace MelriVan.Tests;

public class A11yTreeTests
{
    /// <summary>
    /// Swaps every ' for a double quote before parsing so the JSON can be written with single
    /// quotes; a fixture string therefore can't hold an apostrophe.
    /// </summary>
    static JsonElement J(string s) => JsonDocument.Parse(s.Replace('\'', '"')).RootElement;

    [Fact]
    public void WindowElementBuildsTreeWithDisplaySizeAndPrunesOffscreen()
    {
        var t = A11yTree.FromWindowElement(J(@"{'displayW':1080,'displayH':2400,'root':
            {'nodeId':0,'class':'android.widget.FrameLayout','bounds':'[0,0][1080,2400]','children':[
              {'nodeId':1,'class':'android.widget.Button','text':'OK','bounds':'[100,200][300,400]','clickable':true,'target':true},
              {'nodeId':2,'bounds':'[0,0][0,0]','children':[{'nodeId':4,'bounds':'[1,1][2,2]'}]},
              {'nodeId':3,'bounds':'[2000,0][2100,100]','enabled':false}]}}"));

        Assert.False(t.HasError);
        Assert.Equal((1080, 2400), (t.DisplayW, t.DisplayH));
        // AllNodes is in pre-order: node 4, the child of node 2, comes before node 2's sibling 3.
        Assert.Equal(new[] { 0, 1, 2, 4, 3 }, t.AllNodes.Select(n => n.NodeId));
        var ok = t.AllNodes[1];
        Assert.Same(t.Root, ok.Parent);
        Assert.True(ok.Clickable && ok.IsTarget && ok.Enabled && ok.Depth == 1);
        Assert.False(t.AllNodes[4].Enabled);
        // The centre x is normalised to the display width: (100+300)/2 = 200, and 200/1080 ≈
        // 0.185185, held to five decimals as 0.18519.
        Assert.Equal(0.18519, ok.ToDict()["center_nx"]);

        t.RemoveOffscreenNodes();
        // Node 2 has zero-size bounds and node 3 starts at x=2000, past the 1080 width, so both
        // are dropped. Node 4 is dropped with its parent even though its own bounds are on screen.
        Assert.Equal(new[] { 0, 1 }, t.AllNodes.Select(n => n.NodeId));

        // Returns how many nodes matched; the one match on the OK button clears its IsTarget flag,
        // as checked two lines down.
        Assert.Equal(1, t.MarkCapabilityBySignature("[100,200][300,400]", "android.widget.Button", "OK"));
        Assert.Equal(0, t.MarkCapabilityBySignature("[0,0][1,1]", "x", ""));
        Assert.False(ok.IsTarget);
    }

    [Fact]
    public void ErrorAnswerAndEmptyElementGiveNoRoot()
    {
        var err = A11yTree.FromWindowElement(J("{'seq':3,'error':'service off'}"));
        Assert.True(err.HasError);
        Assert.Equal("service off", err.Error);
        Assert.Null(err.Root);
        Assert.Contains("service off", A11yTree.DebugErrorSummary(J("{'seq':3,'error':'service off'}")));

        // A default JsonElement has no value and gives an empty tree with no error instead of
        // throwing.
        var empty = A11yTree.FromRootElement(default);
        Assert.Null(empty.Root);
        Assert.Empty(empty.AllNodes);
        Assert.False(empty.HasError);
    }
}
