-- Stand-in for the CMS host's database: the tables the plug-in reads, with a small sample site.
-- Sessions and entries are dated relative to the day the database is made.
create table umbracoNode (id int primary key, parentID int, level int, path nvarchar(150), sortOrder int, text nvarchar(255));
create table cmsContent (nodeId int primary key, contentType int);
create table umbracoStatSession (id int primary key, sessionStart datetime, isHuman int, browser nvarchar(50), os nvarchar(50));
create table umbracoStatEntry (id integer primary key, sessionId int, nodeId int, entryTime datetime);
create table umbracoApp (sortOrder int, appAlias nvarchar(50) primary key, appIcon nvarchar(255), appName nvarchar(255), appInitWithTreeAlias nvarchar(255));
create table umbracoAppTree (treeSilent int, treeInitialize int, treeSortOrder int, appAlias nvarchar(50), treeAlias nvarchar(150),
  treeTitle nvarchar(255), treeIconClosed nvarchar(255), treeIconOpen nvarchar(255), treeHandlerAssembly nvarchar(255), treeHandlerType nvarchar(255));

-- Document types: 1031 home page, 1045 text page, 1046 news item.
insert into umbracoNode values (1050, -1, 1, '-1,1050', 1, 'Home'), (1060, 1050, 2, '-1,1050,1060', 1, 'About'),
  (1070, 1050, 2, '-1,1050,1070', 2, 'News'), (1072, 1070, 3, '-1,1050,1070,1072', 1, 'Story A'),
  (1073, 1070, 3, '-1,1050,1070,1073', 2, 'Story B'), (1080, 1050, 2, '-1,1050,1080', 3, 'Contact'),
  (1090, -1, 1, '-1,1090', 2, 'Shop'), (1091, 1090, 2, '-1,1090,1091', 1, 'Tools & Toys');
insert into cmsContent values (1050, 1031), (1060, 1045), (1070, 1045), (1072, 1046), (1073, 1046), (1080, 1045), (1090, 1031), (1091, 1045);

-- Sessions 1 to 6 are human, 7 and 8 robots; the number is how many days ago each started.
insert into umbracoStatSession with v(id, days, human, browser, os) as (values
  (1, 1, 1, 'Firefox', 'Linux'), (2, 2, 1, 'Chrome', 'Windows'), (3, 3, 1, 'Firefox', 'Windows'), (4, 5, 1, 'IE', 'Windows'),
  (5, 9, 1, 'Chrome', 'MacOS'), (6, 20, 1, 'Firefox', 'Linux'), (7, 1, 0, 'Googlebot', 'Unknown'), (8, 2, 0, 'Bingbot', 'Unknown'))
  select id, datetime('now', 'localtime', '-' || days || ' days'), human, browser, os from v;

-- Views a session made of a page, one entry a minute after the session's start.
insert into umbracoStatEntry (sessionId, nodeId, entryTime)
  with recursive n(k) as (select 1 union all select k + 1 from n where k < 12), v(s, node, views) as (values
    (1, 1050, 5), (2, 1050, 4), (1, 1060, 2), (3, 1060, 2), (2, 1070, 3), (4, 1070, 3), (1, 1072, 4), (3, 1072, 3),
    (4, 1073, 2), (5, 1073, 8), (6, 1073, 7), (3, 1080, 1), (7, 1080, 12), (8, 1080, 8), (2, 1091, 5), (4, 1090, 3))
  select s, node, datetime(sessionStart, '+' || k || ' minutes') from v join umbracoStatSession on umbracoStatSession.id = s join n on k <= views;
