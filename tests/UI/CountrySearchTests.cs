/*
 * Tests CountryPicker's search by reaching its private Fold, _query, Refilter and _rows through
 * reflection. Countries.All must have unique codes, be sorted by folded name in ordinal order, and
 * give each entry a '|'-separated SearchKey whose first term is the folded name, which includes
 * the code and holds only folded terms. Rows opens a picker, types a query, refilters and returns
 * the row codes; row 0 is always null, the no-flag row.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Celeste.Mod.CelesteRanked.UI;
using Xunit;

namespace CelesteRanked.Tests.UI;

public class CountrySearchTests
{
    private static readonly BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    private static string Fold(string text) => (string)typeof(CountryPicker).GetMethod("Fold", Private).Invoke(null, [text]);

    /// <summary>The picker's rows for a typed query; row 0 stands for "(No flag)".</summary>
    private static List<string> Rows(string query)
    {
        var picker = new CountryPicker();
        picker.Open(null);
        ((StringBuilder)typeof(CountryPicker).GetField("_query", Private).GetValue(picker)).Append(query);
        typeof(CountryPicker).GetMethod("Refilter", Private).Invoke(picker, null);
        var rows = (List<Countries.Country?>)typeof(CountryPicker).GetField("_rows", Private).GetValue(picker);
        return rows.Select(r => r?.Code).ToList();
    }

    [Fact]
    public void TheListIsOrderedByItsFoldedNameWithFoldedSearchTerms()
    {
        var all = Countries.All;
        Assert.Equal(all.Length, all.Select(c => c.Code).Distinct().Count());
        var names = all.Select(c => Fold(c.Name)).ToList();
        Assert.Equal(names.OrderBy(n => n, System.StringComparer.Ordinal), names);
        Assert.All(all, c =>
        {
            string[] terms = c.SearchKey.Split('|');
            Assert.Equal(Fold(c.Name), terms[0]);
            Assert.Contains(c.Code, terms);
            Assert.All(terms, t => Assert.Equal(Fold(t), t));
        });
    }

    [Fact]
    public void SearchRanksCodeThenWordStartThenAnywhere()
    {
        // An empty query lists every country in list order after the null row.
        Assert.Equal(new string[] { null }.Concat(Countries.All.Select(c => c.Code)), Rows(""));

        var de = Rows("DE");
        Assert.Null(de[0]);
        Assert.Equal("de", de[1]);                                // exact code
        Assert.True(de.IndexOf("dk") < de.IndexOf("bd"));         // "denmark" starts with it, "bangladesh" only holds it

        Assert.Equal("ci", Rows("Côte ")[1]);                     // accents and case folded, trailing space trimmed
        Assert.Equal([null, "as", "us"], Rows("america"));        // equal ranks keep the list's order
        // A query that matches nothing leaves only the no-flag row.
        Assert.Equal([null], Rows("zzz"));
    }
}
