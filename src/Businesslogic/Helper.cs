/*
 * Runs most-viewed-page queries against the Umbraco statistics tables and returns the rows as a
 * ranked SortedList of StatItem objects. Every GetMostPopular overload builds one SQL text that
 * joins sessions, entries and nodes. It counts entries from human sessions that fall between the
 * two dates, groups them by node and keeps the top NumberOfItems by view count. The overloads
 * differ only in the extra filter: none, a list of document types, document types plus a parent or
 * subtree, a direct parent, or one document type. Each one opens a reader on the DbDSN connection,
 * reads to the end and closes it before returning.
 */
using System;
using System.Data;
using System.Collections;
using umbraco;
using System.Data.SqlClient;
using Microsoft.ApplicationBlocks.Data;
using umbraco.cms.businesslogic.web;
using umbraco.cms.businesslogic;

namespace umbracoStat.Businesslogic
{
	/// <summary>
	/// Statitical helper functionalities
	/// </summary>
	public class Helper
	{
		public Helper()
		{
		}
	
		/// <summary>
		/// Returns the site-wide top pages with no type or location filter; the list holds at most
		/// NumberOfItems entries and is empty when no entry matches.
		/// </summary>
		public static SortedList GetMostPopular(int NumberOfItems, DateTime StartDate, DateTime EndDate) 
		{
			SortedList items = new SortedList();
			string dsn = umbraco.GlobalSettings.DbDSN;
			CommandType cmdType = CommandType.Text;
			// BETWEEN includes both ends, so an entry stamped exactly at EndDate still counts;
			// ordering by count descending puts the most viewed page in the first row.
			string sql = "select top "+NumberOfItems.ToString()+" umbracoNode.id, text as Page, count(*) as Views from umbracoStatSession inner join umbracoStatEntry on sessionID = umbracoStatSession.id inner join umbracoNode on umbracoNode.id = nodeId where isHuman = 1 and umbracoStatEntry.entryTime between @startDate and @endDate group by umbracoNode.id, text order by count(*) desc";
			SqlParameter[] param = new SqlParameter[2];
			param[0] = new SqlParameter("@startDate", StartDate);
			param[1] = new SqlParameter("@endDate", EndDate);
			SqlDataReader dr = SqlHelper.ExecuteReader(dsn, cmdType, sql, param);
			int count = 0;
			while (dr.Read())
			{
				// The counter is raised before each Add, so the keys are ranks 1, 2, 3 and the
				// SortedList keeps the query's order; rows with equal counts come in whatever
				// order the database returns them.
				count++;
				// The selected columns are id, page text and views, so column 2 becomes Hits and
				// column 1 becomes Name.
				items.Add(count, new StatItem(int.Parse(dr[0].ToString()),int.Parse(dr[2].ToString()), dr[1].ToString()));
			}
			dr.Close();
			return items;
		}

        /// <summary>
        /// Same query, but only for nodes whose cmsContent content type is one of DocumentTypes;
        /// the ids are written straight into an IN list.
        /// </summary>
        public static SortedList GetMostPopular(int[] DocumentTypes, int NumberOfItems, DateTime StartDate, DateTime EndDate)
        {
            SortedList items = new SortedList();
            string dt = "";
            for (int i = 0; i < DocumentTypes.Length; i++)
                dt += DocumentTypes[i].ToString() + ",";
            // Drops the trailing comma: {1031, 1045} builds "1031,1045," and becomes "1031,1045".
            // An empty array leaves dt empty and Substring(0, -1) throws
            // ArgumentOutOfRangeException, so at least one type must be passed.
            dt = dt.Substring(0, dt.Length-1);
            string dsn = umbraco.GlobalSettings.DbDSN;
            CommandType cmdType = CommandType.Text;
            string sql = "select top " + NumberOfItems.ToString() + " umbracoNode.id, text as Page, count(*) as Views from umbracoStatSession inner join umbracoStatEntry on sessionID = umbracoStatSession.id inner join umbracoNode on umbracoNode.id = nodeId inner join cmsContent on cmsContent.nodeId = umbracoNode.id where isHuman = 1 and umbracoStatEntry.entryTime between @startDate and @endDate and cmsContent.contentType IN (" + dt + ") group by umbracoNode.id, text order by count(*) desc";
            SqlParameter[] param = new SqlParameter[2];
            param[0] = new SqlParameter("@startDate", StartDate);
            param[1] = new SqlParameter("@endDate", EndDate);
            SqlDataReader dr = SqlHelper.ExecuteReader(dsn, cmdType, sql, param);
            int count = 0;
            while (dr.Read())
            {
                count++;
                items.Add(count, new StatItem(int.Parse(dr[0].ToString()), int.Parse(dr[2].ToString()), dr[1].ToString()));
            }
            dr.Close();
            return items;
        }

        /// <summary>
        /// Adds a location filter to the document type filter: with Deep it matches anywhere below
        /// ParentId by path, otherwise only direct children.
        /// </summary>
        public static SortedList GetMostPopular(int[] DocumentTypes, int ParentId, bool Deep, int NumberOfItems, DateTime StartDate, DateTime EndDate)
        {
            SortedList items = new SortedList();
            string dt = "";
            for (int i = 0; i < DocumentTypes.Length; i++)
                dt += DocumentTypes[i].ToString() + ",";
            dt = dt.Substring(0, dt.Length - 1);
            
            //construct the parent path
            string parentPath = "";
            // The comma added after Path lets the last id match too, and the commas around
            // ParentId stop partial ids from matching: for ParentId 1050, "-1,1050,1072" becomes
            // "-1,1050,1072," and matches '%,1050,%', while "-1,10505" does not.
            if (Deep)
                parentPath = " and umbracoNode.Path+',' like '%," + ParentId.ToString() + ",%' ";
            else
                parentPath = " and umbracoNode.parentId = " + ParentId.ToString() + " ";
                
            string dsn = umbraco.GlobalSettings.DbDSN;
            CommandType cmdType = CommandType.Text;
            string sql = "select top " + NumberOfItems.ToString() + " umbracoNode.id, text as Page, count(*) as Views from umbracoStatSession inner join umbracoStatEntry on sessionID = umbracoStatSession.id inner join umbracoNode on umbracoNode.id = nodeId inner join cmsContent on cmsContent.nodeId = umbracoNode.id where isHuman = 1 and umbracoStatEntry.entryTime between @startDate and @endDate and cmsContent.contentType IN (" + dt + ") " + parentPath + " group by umbracoNode.id, text order by count(*) desc";
            SqlParameter[] param = new SqlParameter[2];
            param[0] = new SqlParameter("@startDate", StartDate);
            param[1] = new SqlParameter("@endDate", EndDate);
            SqlDataReader dr = SqlHelper.ExecuteReader(dsn, cmdType, sql, param);
            int count = 0;
            while (dr.Read())
            {
                count++;
                items.Add(count, new StatItem(int.Parse(dr[0].ToString()), int.Parse(dr[2].ToString()), dr[1].ToString()));
            }
            dr.Close();
            return items;
        }

		/// <summary>
		/// Direct children of ParentId only; here the parent id goes in as a third SQL parameter
		/// instead of being written into the text.
		/// </summary>
		public static SortedList GetMostPopular(int ParentId, int NumberOfItems, DateTime StartDate, DateTime EndDate) 
		{
			SortedList items = new SortedList();
			string dsn = umbraco.GlobalSettings.DbDSN;
			CommandType cmdType = CommandType.Text;
			string sql = "select top "+NumberOfItems.ToString()+" umbracoNode.id, text as Page, count(*) as Views from umbracoStatSession inner join umbracoStatEntry on sessionID = umbracoStatSession.id inner join umbracoNode on umbracoNode.id = nodeId where isHuman = 1 and umbracoStatEntry.entryTime between @startDate and @endDate and umbracoNode.parentId = @parentId group by umbracoNode.id, text order by count(*) desc";
			SqlParameter[] param = new SqlParameter[3];
			param[0] = new SqlParameter("@startDate", StartDate);
			param[1] = new SqlParameter("@endDate", EndDate);
			param[2] = new SqlParameter("@parentId", ParentId);
			SqlDataReader dr = SqlHelper.ExecuteReader(dsn, cmdType, sql, param);
			int count = 0;
			while (dr.Read())
			{
				count++;
				items.Add(count, new StatItem(int.Parse(dr[0].ToString()),int.Parse(dr[2].ToString()), dr[1].ToString()));
			}
			dr.Close();
			return items;
		}
		public static SortedList GetMostPopular(DocumentType DocumentType, int NumberOfItems, DateTime StartDate, DateTime EndDate) 
		{
			SortedList items = new SortedList();
			string dsn = umbraco.GlobalSettings.DbDSN;
			CommandType cmdType = CommandType.Text;
			string sql = "select top "+NumberOfItems.ToString()+" umbracoNode.id, text as Page, count(*) as Views from umbracoStatSession inner join umbracoStatEntry on sessionID = umbracoStatSession.id inner join umbracoNode on umbracoNode.id = nodeId inner join cmsContent on cmsContent.nodeId = umbracoNode.id where isHuman = 1 and umbracoStatEntry.entryTime between @startDate and @endDate and cmsContent.contentType = @documentTypeId group by umbracoNode.id, text order by count(*) desc";
			SqlParameter[] param = new SqlParameter[3];
			param[0] = new SqlParameter("@startDate", StartDate);
			param[1] = new SqlParameter("@endDate", EndDate);
			param[2] = new SqlParameter("@documentTypeId", DocumentType.Id);
			SqlDataReader dr = SqlHelper.ExecuteReader(dsn, cmdType, sql, param);
			int count = 0;
			while (dr.Read())
			{
				count++;
				items.Add(count, new StatItem(int.Parse(dr[0].ToString()),int.Parse(dr[2].ToString()), dr[1].ToString()));
			}
			dr.Close();
			return items;
		}
	}

	/// <summary>
	/// Read-only result row holding node id, view count and page name, all set once by the
	/// constructor.
	/// </summary>
	public class StatItem
	{

		private int _id;
		private int _hits;
		private string _name;

		public int Id {get{return _id;}}
		public int Hits {get{return _hits;}}
		public string Name {get{return _name;}}

		public StatItem(int Id, int Hits, string Name)
		{
			_id = Id;
			_hits = Hits;
			_name = Name;
		}
	}

}
