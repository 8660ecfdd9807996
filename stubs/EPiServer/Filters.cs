// Stand-in for EPiServer CMS 6's EPiServer.Filters, not EPiServer itself.
using System.Collections;
using System.Collections.Generic;
using EPiServer.Core;

namespace EPiServer.Filters
{
    public enum CompareCondition
    {
        LessThan,
        NotEqual
    }

    public enum FilterSortDirection
    {
        Ascending,
        Descending
    }

    public class FilterPropertySort : IComparer<PageData>
    {
        private readonly string _propertyName;
        private readonly FilterSortDirection _direction;

        public FilterPropertySort(string propertyName, FilterSortDirection direction)
        {
            _propertyName = propertyName;
            _direction = direction;
        }

        public int Compare(PageData x, PageData y)
        {
            int comparison = Comparer.Default.Compare(x[_propertyName], y[_propertyName]);
            return _direction == FilterSortDirection.Ascending ? comparison : -comparison;
        }
    }
}
