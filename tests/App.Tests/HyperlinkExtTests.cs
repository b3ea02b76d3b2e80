/*
 * Checks that setting the attached property to false on a fresh object leaves no local value,
 * while true and then false are both read back.
 */
using System.Windows;
using net.obrenor.Ext;
using Xunit;

public class HyperlinkExtTests
{
    [Fact]
    public void PropertyIsWrittenOnlyWhenItChanges()
    {
        var target = new DependencyObject();
        HyperlinkExt.SetcProcessStartUri_b(target, false);
        Assert.Same(DependencyProperty.UnsetValue, target.ReadLocalValue(HyperlinkExt.cProcessStartUri_bProperty));

        HyperlinkExt.SetcProcessStartUri_b(target, true);
        Assert.True(HyperlinkExt.GetcProcessStartUri_b(target));
        HyperlinkExt.SetcProcessStartUri_b(target, false);
        Assert.False(HyperlinkExt.GetcProcessStartUri_b(target));
    }
}
