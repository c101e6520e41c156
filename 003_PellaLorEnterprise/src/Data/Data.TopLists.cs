/*
 * Typed dataset holding one TopStatistics table, which it exposes through a read-only property;
 * Statistics.GetTopStatistics fills that table with the top ten users for each count.
 */
namespace PellaLor.Enterprise.Data {
    /// <summary>
    ///Represents a strongly typed in-memory cache of data.
    ///</summary>
    [global::System.Serializable()]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    [global::System.ComponentModel.ToolboxItem(true)]
    [global::System.Xml.Serialization.XmlSchemaProviderAttribute("GetTypedDataSetSchema")]
    [global::System.Xml.Serialization.XmlRootAttribute("TopLists")]
    [global::System.ComponentModel.Design.HelpKeywordAttribute("vs.data.DataSet")]
    public partial class TopLists : global::System.Data.DataSet {
        private TopStatisticsDataTable tableTopStatistics;

        /// <summary>
        /// The getter only returns the field; it creates no table.
        /// </summary>
        public TopStatisticsDataTable TopStatistics {
            get {
                return this.tableTopStatistics;
            }
        }
    }
}
