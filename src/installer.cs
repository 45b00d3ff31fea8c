/*
 * Registers the statistics section when constructed: inserts the 'stat' application row and a tree
 * row pointing at umbracoStat's treeHandler, each guarded by a not-exists check so repeat runs
 * leave existing rows unchanged.
 */
using System.Data;
using System.Web;
using Microsoft.ApplicationBlocks.Data;
using umbraco;

namespace umbracoStat {
	public class installer {

		public installer() {

			// Create app
			SqlHelper.ExecuteNonQuery(GlobalSettings.DbDSN, CommandType.Text, "if not exists(select appAlias from umbracoApp where appAlias = 'stat') insert into umbracoApp values (99, 'stat', 'statistik.gif','Statistics', NULL)");

			// Create new tree
			SqlHelper.ExecuteNonQuery(GlobalSettings.DbDSN, CommandType.Text, "if not exists(select appAlias from umbracoAppTree where appAlias = 'stat') insert into umbracoAppTree values (0,1,1,'stat','statistics','Reports','folder.gif','folder_o.gif','umbracoStat','treeHandler')");

		}
	}
}
