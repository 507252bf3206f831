// Stand-in for the Navisworks API (Navisworks is not on these machines): property search over
// the document's items.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Autodesk.Navisworks.Api
{
    public enum SearchConditionComparison { LessThan, GreaterThan }

    /// <summary>A test on one property, named by category and property display name.</summary>
    public class SearchCondition
    {
        private readonly string category;
        private readonly string property;
        private readonly Func<VariantData, bool> test;

        private SearchCondition(string category, string property, Func<VariantData, bool> test)
        {
            this.category = category;
            this.property = property;
            this.test = test;
        }

        /// <summary>Passes every item that has the property.</summary>
        public static SearchCondition HasPropertyByDisplayName(string categoryDisplayName, string propertyDisplayName) =>
            new SearchCondition(categoryDisplayName, propertyDisplayName, v => true);

        public SearchCondition EqualValue(VariantData value) => With(v => v.ToString() == value.ToString());

        /// <summary>Negates the value test; the item must still have the property.</summary>
        public SearchCondition Negate() => new SearchCondition(category, property, v => !test(v));

        /// <summary>Passes numeric values above (GreaterThan) or below (LessThan) the given number.</summary>
        public SearchCondition CompareWith(SearchConditionComparison comparison, VariantData value) =>
            With(v => comparison == SearchConditionComparison.GreaterThan ? v.Number > value.Number : v.Number < value.Number);

        public SearchCondition DisplayStringContains(string text) =>
            With(v => v.ToString().IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);

        /// <summary>Matches the whole text, * standing for any run of characters and ? for one.</summary>
        public SearchCondition DisplayStringWildcard(string pattern)
        {
            var regex = new Regex("^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return With(v => regex.IsMatch(v.ToString()));
        }

        internal bool Matches(ModelItem item)
        {
            var found = item.PropertyCategories.Where(c => c.DisplayName == category)
                .SelectMany(c => c.Properties).FirstOrDefault(p => p.DisplayName == property);
            return found?.Value != null && test(found.Value);
        }

        private SearchCondition With(Func<VariantData, bool> valueTest) =>
            new SearchCondition(category, property, v => test(v) && valueTest(v));
    }

    /// <summary>The scope a search looks in.</summary>
    public class SearchSelection
    {
        internal bool All { get; private set; }

        public void SelectAll() => All = true;
    }

    public class Search
    {
        public SearchSelection Selection { get; } = new SearchSelection();
        public bool PruneBelowMatch { get; set; }
        public List<SearchCondition> SearchConditions { get; } = new List<SearchCondition>();

        /// <summary>The items in scope that pass every condition, in tree order.</summary>
        public ModelItemCollection FindAll(Document document, bool includeHidden)
        {
            var found = new ModelItemCollection();
            if (Selection.All)
            {
                foreach (var model in document.Models)
                    if (model.RootItem != null) Collect(model.RootItem, includeHidden, found);
            }
            return found;
        }

        private void Collect(ModelItem item, bool includeHidden, ModelItemCollection found)
        {
            if (item.IsHidden && !includeHidden) return;
            bool match = SearchConditions.All(c => c.Matches(item));
            if (match) found.Add(item);
            if (match && PruneBelowMatch) return;
            foreach (var child in item.Children) Collect(child, includeHidden, found);
        }
    }
}
