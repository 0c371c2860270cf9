/*
 * Describes a grid for display: AbsColumn gives each column's data source, title, column and data
 * types, visibility and searchability, and AbsGrid holds those columns, column lists, rows as
 * name-to-value dictionaries and a total count.
 */
using System.Collections.Generic;

namespace cadmin_api.Models
{
    public class AbsColumn
    {
        public string mDatasource { get; set; }
        public string mTitle { get; set; }
        public TYPE_COLONNE mType { get; set; }
        public TYPE_DONNEE mTypeDonnees { get; set; }
        public bool mVisible { get; set; }
        public bool mSearchable { get; set; }
    }

    public class AbsGrid
    {
        public List<AbsColumn> mAbsColumns { get; set; }
        public IList<string> mColumns { get; set; }
        public IList<string> mColumnNames { get; set; }
        public List<Dictionary<string, object>> mData { get; set; }
        public int mTotalDatas { get; set; }
    }
}
