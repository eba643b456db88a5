/*
 * Defines two DataSets with typed tables: lctn keeps recent locations keyed by the pos text, and
 * custom keeps named link templates. Each set builds its single table in a field initializer and
 * adds it to Tables in its constructor, so the table property returns the same instance the set
 * holds. The location table creates its rows through NewRowFromBuilder, which is what lets the
 * typed row properties and casts work. A plain transfer class for one link and an event delegate
 * type sit alongside.
 */
using System;
using System.Data;

namespace DRAMEVAN.Utils.CE.Misc
{
    /// <summary>
    /// Recent locations: one row per GPS position text (the key), with the place text and the
    /// time it was last used.
    /// </summary>
    public class lctn : DataSet
    {
        private dtLocationsDataTable _dtLocations = new dtLocationsDataTable();

        public lctn()
        {
            DataSetName = "lctn";
            Tables.Add(_dtLocations);
        }

        public dtLocationsDataTable dtLocations
        {
            get { return _dtLocations; }
        }

        public class dtLocationsDataTable : DataTable
        {
            public dtLocationsDataTable() : base("dtLocations")
            {
                Columns.Add("loc", typeof(string));
                DataColumn pos = Columns.Add("pos", typeof(string));
                Columns.Add("dt", typeof(DateTime));
                // With pos as primary key, adding a second row with the same pos text throws a
                // ConstraintException, and FindBypos depends on this key.
                PrimaryKey = new DataColumn[] { pos };
            }

            public dtLocationsRow FindBypos(string pos)
            {
                // Rows.Find searches the primary key and gives null when no row holds this pos.
                return (dtLocationsRow)Rows.Find(pos);
            }

            public dtLocationsRow AdddtLocationsRow(string loc, string pos, DateTime dt)
            {
                // NewRow goes through NewRowFromBuilder, so this cast holds; the row belongs to no
                // collection until Rows.Add.
                dtLocationsRow row = (dtLocationsRow)NewRow();
                row.loc = loc;
                row.pos = pos;
                row.dt = dt;
                Rows.Add(row);
                return row;
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new dtLocationsRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(dtLocationsRow);
            }
        }

        public class dtLocationsRow : DataRow
        {
            internal dtLocationsRow(DataRowBuilder builder) : base(builder)
            {
            }

            public string loc
            {
                // Casting a DBNull value, from a row whose loc was never set, throws
                // InvalidCastException.
                get { return (string)this["loc"]; }
                set { this["loc"] = value; }
            }

            public string pos
            {
                get { return (string)this["pos"]; }
                set { this["pos"] = value; }
            }

            public DateTime dt
            {
                // As with loc, a DBNull dt throws on the cast.
                get { return (DateTime)this["dt"]; }
                set { this["dt"] = value; }
            }
        }
    }

    /// <summary>
    /// Custom links: a name and an address template with CustomUrlTags.
    /// </summary>
    public class custom : DataSet
    {
        private dtUrlsDataTable _dtUrls = new dtUrlsDataTable();

        public custom()
        {
            DataSetName = "custom";
            Tables.Add(_dtUrls);
        }

        public dtUrlsDataTable dtUrls
        {
            get { return _dtUrls; }
        }

        public class dtUrlsDataTable : DataTable
        {
            public dtUrlsDataTable() : base("dtUrls")
            {
                Columns.Add("name", typeof(string));
                Columns.Add("url", typeof(string));
            }

            public void AdddtUrlsRow(string name, string url)
            {
                // Values fill the columns in order, name then url; with no key, duplicate names
                // are accepted.
                Rows.Add(name, url);
            }
        }
    }

    public class CustomUrlDto
    {
        public string Name { get; set; }
        public string Url { get; set; }
    }

    public delegate void ImageCreatedEventHandler(object sender, ImageCreatedEventArgs e);
}
