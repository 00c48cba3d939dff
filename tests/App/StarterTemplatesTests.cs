/*
 * Checks StarterTemplates: the bundled catalogue has starter ids and items, and Copy gives an
 * ordinary template with the same name and item titles but new ids.
 */
using Privabex.App.Services;

namespace Privabex.Tests.App;

[TestClass]
public sealed class StarterTemplatesTests
{
    [TestMethod]
    public void CatalogueShipsWithTheAppAndCopiesAreOrdinaryTemplates()
    {
        var starter = StarterTemplates.All[0];
        Assert.IsTrue(StarterTemplates.IsStarterId(starter.Id));
        Assert.IsTrue(starter.Items.Count > 0);

        var copy = StarterTemplates.Copy(starter);

        Assert.IsFalse(StarterTemplates.IsStarterId(copy.Id));
        Assert.AreEqual(starter.Name, copy.Name);
        CollectionAssert.AreEqual(starter.Items.Select(i => i.Title).ToList(), copy.Items.Select(i => i.Title).ToList());
        // No copied item may reuse the id of any starter item, so the copy and the catalogue never
        // share item ids.
        Assert.IsFalse(copy.Items.Any(i => starter.Items.Any(s => s.Id == i.Id)));
    }
}
