using System.Collections.Generic;
using System.Data;
using System.Linq;
using MqCenCore;
using VNDBUtils;

namespace Entities
{
	/// <summary>
	/// An icon of a view (RecordID 0) or of a record of a project: an image file, or a path to redirect to.
	/// </summary>
	public class ViewDisplayPic
	{
		public int ViewID { get; set; }
		public int ProjectID { get; set; }
		public int RecordID { get; set; }
		public string Path { get; set; } = "";
		public DisplayPic.PathType PathType { get; set; }
	}

	/// <summary>
	/// The icon shown for a record or a view, from the icon rows ([tblIcons] in the census database).
	/// </summary>
	public class DisplayPic
	{
		public enum PathType
		{
			URL = 0,
			Image = 1
		}

		private readonly VNProject _project;
		private readonly int _recordID;
		private readonly int _viewID;
		private readonly int _typeID;
		private readonly List<ViewDisplayPic> _defaultViewIcons;

		public DisplayPic(VNProject project, int recordID, int viewID, int typeID, List<ViewDisplayPic> defaultViewIcons)
		{
			_project = project;
			_recordID = recordID;
			_viewID = viewID;
			_typeID = typeID;
			_defaultViewIcons = defaultViewIcons;
		}

		/// <summary>
		/// The record's own icon, else the view's default one.
		/// </summary>
		public ViewDisplayPic Get()
		{
			return Load(_project.Session.Census, "[ProjectID] = @p0 AND [RecordID] = @p1", _project.ID, _recordID).FirstOrDefault() ?? DefaultPath();
		}

		/// <summary>
		/// The view's icon for the record type; an empty path when there is none.
		/// </summary>
		public ViewDisplayPic AltPath()
		{
			return Load(_project.Session.Census, "[RecordID] = 0 AND [ViewID] = @p0 AND [TypeID] = @p1 AND [TypeID] <> 0", _viewID, _typeID).FirstOrDefault() ?? new ViewDisplayPic { ViewID = _viewID };
		}

		/// <summary>
		/// The view's default icon; an empty path when there is none.
		/// </summary>
		public ViewDisplayPic DefaultPath()
		{
			lock (_defaultViewIcons)
			{
				return _defaultViewIcons.Find(x => x.ViewID == _viewID) ?? Load(_project.Session.Census, "[RecordID] = 0 AND [ViewID] = @p0 AND [TypeID] = 0", _viewID).FirstOrDefault() ?? new ViewDisplayPic { ViewID = _viewID };
			}
		}

		/// <summary>
		/// The icon rows the condition selects; an image's path is taken from the install's folder.
		/// </summary>
		internal static List<ViewDisplayPic> Load(VNDataStore census, string where, params object[] args)
		{
			return census.ExecuteQuery("SELECT * FROM [tblIcons] WHERE " + where + " ORDER BY [nID]", args).Tables[0].Rows.Cast<DataRow>().Select(row => new ViewDisplayPic
			{
				ViewID = row.GetL("ViewID"),
				ProjectID = row.GetL("ProjectID"),
				RecordID = row.GetL("RecordID"),
				PathType = (PathType)row.GetL("PathType"),
				Path = row.GetL("PathType") == (int)PathType.Image ? System.IO.Path.Combine(VIZORInstallationPaths.Root(), VNDataRow.Get(row, "Path")) : VNDataRow.Get(row, "Path")
			}).ToList();
		}
	}

	/// <summary>
	/// Fills the web service's icon lists from the icon rows: the views' default icons and the records' icons.
	/// </summary>
	public class ViewIconCache
	{
		private readonly List<ViewDisplayPic> _defaultViewIcons;
		private readonly List<ViewDisplayPic> _uploadedIcons;

		public ViewIconCache(List<ViewDisplayPic> defaultViewIcons, List<ViewDisplayPic> uploadedIcons)
		{
			_defaultViewIcons = defaultViewIcons;
			_uploadedIcons = uploadedIcons;
		}

		public void PreloadAllIcons()
		{
			VNDataStore census = MqCensusSessionCore.OpenServiceSession().Census;
			Replace(_defaultViewIcons, x => true, DisplayPic.Load(census, "[RecordID] = 0 AND [TypeID] = 0"));
			Replace(_uploadedIcons, x => true, DisplayPic.Load(census, "[RecordID] <> 0"));
		}

		/// <summary>
		/// Reads the icon of one record again.
		/// </summary>
		public void Update(int project, int id)
		{
			List<ViewDisplayPic> icons = DisplayPic.Load(MqCensusSessionCore.OpenServiceSession().Census, "[ProjectID] = @p0 AND [RecordID] = @p1", project, id);
			Replace(_uploadedIcons, x => x.ProjectID == project && x.RecordID == id, icons);
		}

		private static void Replace(List<ViewDisplayPic> list, System.Predicate<ViewDisplayPic> old, List<ViewDisplayPic> icons)
		{
			lock (list)
			{
				list.RemoveAll(old);
				list.AddRange(icons);
			}
		}
	}
}
