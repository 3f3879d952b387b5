-- Web views (census.web.sql) marked for generation by the service.
ALTER TABLE [tblWebViews] ADD COLUMN [Pending] INTEGER;
