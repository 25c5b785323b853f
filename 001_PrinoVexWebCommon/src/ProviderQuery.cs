/*
 * Holds provider query settings: a date range, parent ID, field selection, ordering, page size and
 * content headers. GetQuery turns the From and To bounds into comparison Filters on DateFieldName,
 * joins them with an optional extra filter under AND, and renders the result through
 * Filter.GetQuery. ProviderSelect carries the same field-selection logic for fetching a single
 * item by its ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrinoVex.Web.Common
{
    public class ProviderQuery
    {
        public DateTime? From
        {
            get;set;
        }

        public DateTime? To
        {
            get;set;
        }

        public string DateFieldName
        {
            get; set;
        }

        public string DateTimeFormate
        {
            get;set;
        }

        public string ParentID
        {
            get;set;
        }

        public string [] SelectFields
        {
            get;set;
        }
        
        public Filter Filter
        {
            get;set;
        }

        public string OrderBy
        {
            get;set;
        }

        public bool OrderDescending
        {
            get; set;
        }

        /// <summary>
        /// Defaults to 100 items per page unless a caller overrides it.
        /// </summary>
        public int PageSize { get; set; } = 100;

        public string Accept { get; set; }
        public string ContentType { get; set; }

        /// <summary>
        /// Caller-chosen fields go first, then the defaults, joined by commas; for example
        /// SelectFields {"a","b"} with default "id" gives "a,b,id", and duplicates are not removed.
        /// </summary>
        public string GetSelectFields(string DefaultSelectFields)
        {
            // A null or empty default throws even when SelectFields is set.
            if (string.IsNullOrEmpty(DefaultSelectFields))
            {
                throw new Exception("Default select fields not specified");
            }

            string SelectFields = null;

            if (this.SelectFields != null)
            {
                SelectFields = string.Join(",", this.SelectFields) + "," + DefaultSelectFields;
            }
            else
            {
                SelectFields = DefaultSelectFields;
            }

            return SelectFields;
        }

        public string GetQuery(Filter AdditionalFilter, FilterType FilterType)
        {
            Filter FromFilter = null;
            Filter ToFilter = null;
            Filter MergeDateFilters = null;
            Filter NewFilter = null;

            // Without DateTimeFormate both date bounds are ignored, even when From or To is set.
            if (!string.IsNullOrEmpty(this.DateTimeFormate))
            {
                if (this.From != null)
                {
                    FromFilter = new Filter(this.DateFieldName, Operators.GreaterthanEqual,
                        Web.Common.Filter.GetDateFiledValue(this.DateTimeFormate, this.From.Value));
                }

                if (this.To != null)
                {
                    ToFilter = new Filter(this.DateFieldName, Operators.LessthanEqual,
                        Web.Common.Filter.GetDateFiledValue(this.DateTimeFormate, this.To.Value));
                }
            }

            // When both bounds exist they are wrapped in an AND group; a single bound is used on
            // its own.
            if (FromFilter != null && ToFilter != null)
            {
                MergeDateFilters = new Filter(Conjunction.AND, FilterType, new List<Filter> { FromFilter, ToFilter });
            }
            else if (FromFilter != null)
            {
                MergeDateFilters = FromFilter;
            }
            else if (ToFilter != null)
            {
                MergeDateFilters = ToFilter;
            }

            // The same pattern applies here: the date filter and the extra filter are joined with
            // AND only when both exist.
            if (AdditionalFilter != null && MergeDateFilters != null)
            {
                NewFilter = new Filter(Conjunction.AND, FilterType, new List<Filter> { MergeDateFilters, AdditionalFilter });
            }
            else if (AdditionalFilter != null)
            {
                NewFilter = AdditionalFilter;
            }
            else if (MergeDateFilters != null)
            {
                NewFilter = MergeDateFilters;
            }

            if (NewFilter != null)
            {
                // The FilterType argument overwrites the chosen filter's own type, so a passed-in
                // AdditionalFilter is changed in place when it is used alone.
                NewFilter.FilterType = FilterType;
                return NewFilter.GetQuery();
            }

            // Null means there is no date bound and no extra filter, so there is no query clause.
            return null;
        }
    }

    /// <summary>
    /// Selection settings for a single item, with ItemID fixed at construction.
    /// </summary>
    public class ProviderSelect
    {
        public readonly string ItemID;

        public string ParentID
        {
            get; set;
        }

        public string Accept { get; set; }
        public string ContentType { get; set; }

        public string[] SelectFields
        {
            get; set;
        }

        public ProviderSelect(string ItemID)
        {
            this.ItemID = ItemID;
        }

        /// <summary>
        /// Uses the same merge and empty-default check as ProviderQuery.GetSelectFields.
        /// </summary>
        public string GetSelectFields(string DefaultSelectFields)
        {
            if (string.IsNullOrEmpty(DefaultSelectFields))
            {
                throw new Exception("Default select fields not specified");
            }

            string SelectFields = null;

            if (this.SelectFields != null)
            {
                SelectFields = string.Join(",", this.SelectFields) + "," + DefaultSelectFields;
            }
            else
            {
                SelectFields = DefaultSelectFields;
            }

            return SelectFields;
        }
    }
}
