/*
 * Serves the file dialog for one store: it looks up the store's settings by the Id query in the
 * session, then the application state, then a configuration section. OnLoad resolves the working
 * folder from the dir query, keeps it inside the upload root, and then runs any posted action. It
 * records the outcome in m_Message. Render, which runs afterwards, reads the same fields to write
 * the page: a choose() script, subfolder links, one form per listed file, and the upload and
 * create-folder forms the settings allow. A setting the dictionary lacks falls back to
 * UploadDialogButton's default.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Web;
using System.Web.Configuration;
using System.Web.UI;
using EvdaLor.Web.UI.Controls;

namespace EvdaLor.Web.UI
{
	// The dialog that UploadDialogButton opens: it browses, uploads and manages the files of
	// UploadDirectory with the settings the button left under "UpldDlg" + Id.
	public class UploadDialog : Page
	{
		IDictionary m_Settings;
		string m_Url;
		/// <summary>
		/// This is the subfolder path relative to the root, as given in the query, such as "a/b/".
		/// It is "" at the root.
		/// </summary>
		string m_Dir;
		/// <summary>
		/// The trailing separator stops a sibling such as "images2" from passing the StartsWith
		/// test against "images".
		/// </summary>
		string m_Root;
		string m_Folder;
		string m_Message = "";

		protected override void OnLoad(EventArgs e)
		{
			string id = Request.QueryString["Id"];
			m_Settings = (IDictionary)Session["UpldDlg" + id];
			if (m_Settings == null){
				m_Settings = (IDictionary)Application["UpldDlg" + id];
			}
			if (m_Settings == null){
				m_Settings = (IDictionary)WebConfigurationManager.GetSection("UpldDlg" + id);
			}
			if (m_Settings == null){
				return;
			}
			m_Root = Path.GetFullPath(Server.MapPath(Setting("UploadDirectory"))).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			Directory.CreateDirectory(m_Root);
			m_Dir = Request.QueryString["dir"] ?? "";
			m_Folder = Path.GetFullPath(Path.Combine(m_Root, m_Dir));
			if (!m_Folder.StartsWith(m_Root)){
				m_Dir = "";
				m_Folder = m_Root;
			}
			// Every link repeats selectedfile so the highlight survives navigation. The URL ends
			// in "&dir=" so that a folder can be appended.
			m_Url = "UploadDialog.aspx?Id=" + HttpUtility.UrlEncode(id) + "&selectedfile=" + HttpUtility.UrlEncode(Request.QueryString["selectedfile"]) + "&dir=";

			string action = Request.Form["do"];
			// GetFileName drops any folder part, so every action stays inside m_Folder.
			string name = Path.GetFileName(Request.Form["file"] ?? "");
			try{
				if (action == null){
					return;
				}else if (IsOn("DemoMode")){
					m_Message = "Demo mode: nothing is changed.";
				}else if (action == "Upload" && IsOn("AllowUpload")){
					m_Message = Upload(Request.Files["upload"]);
				}else if (action == "Delete" && IsOn("AllowDelete") && IsFileType(name)){
					File.Delete(Path.Combine(m_Folder, name));
				}else if (action == "Rename" && IsOn("AllowEdit")){
					// Rename returns "" on success, and an empty message shows nothing.
					m_Message = Rename(name, Path.GetFileName(Request.Form["name"]));
				}else if (action == "Create folder" && IsOn("AllowCreateDirectory")){
					Directory.CreateDirectory(Path.Combine(m_Folder, Path.GetFileName(Request.Form["name"])));
				}else{
					m_Message = action + " is not allowed here.";
				}
			}catch (Exception ex){
				// Any exception thrown by an action becomes the message: its own text when
				// ShowExceptions is on, otherwise "<action> failed."
				m_Message = IsOn("ShowExceptions") ? ex.Message : action + " failed.";
			}
		}

		/// <summary>
		/// The checks run in order of type, then size, then image bounds. The first failure returns
		/// its message and leaves the file unsaved.
		/// </summary>
		string Upload(HttpPostedFile file)
		{
			string name = Path.GetFileName(file.FileName);
			if (!IsFileType(name)){
				return "Only " + Setting("FileTypes") + " files can be uploaded.";
			}
			if (Number("MaxBytes") != -1 && file.ContentLength > Number("MaxBytes")){
				return "The file is larger than " + Setting("MaxBytes") + " bytes.";
			}
			// The loop only asks whether any bound is set. The first one set triggers a single
			// decode, and break stops it from decoding again.
			foreach (string bound in new string[] { "MinWidth", "MaxWidth", "MinHeight", "MaxHeight" }){
				if (Number(bound) != -1){
					if (!IsImageWithinBounds(file.InputStream)){
						return "The image must be " + Setting("MinWidth") + ".." + Setting("MaxWidth") + " wide and " + Setting("MinHeight") + ".." + Setting("MaxHeight") + " high (-1: any).";
					}
					break;
				}
			}
			file.SaveAs(Path.Combine(m_Folder, name));
			return name + " is uploaded.";
		}

		bool IsImageWithinBounds(Stream stream)
		{
			try{
				using (Image image = Image.FromStream(stream)){
					return IsWithin(image.Width, "MinWidth", "MaxWidth") && IsWithin(image.Height, "MinHeight", "MaxHeight");
				}
			}catch (ArgumentException){
				// Data that is not an image makes FromStream throw ArgumentException, which counts
				// as out of bounds.
				return false;
			}
		}

		bool IsWithin(int size, string min, string max)
		{
			// -1 leaves that side open. For example, width 801 against min -1 and max 800 passes
			// the minimum but fails the maximum.
			return (Number(min) == -1 || size >= Number(min)) && (Number(max) == -1 || size <= Number(max));
		}

		string Rename(string name, string newName)
		{
			// Both names must be of an allowed type. Errors from File.Move are caught in OnLoad.
			if (!IsFileType(name) || !IsFileType(newName)){
				return "Only " + Setting("FileTypes") + " files are allowed.";
			}
			File.Move(Path.Combine(m_Folder, name), Path.Combine(m_Folder, newName));
			return "";
		}

		bool IsFileType(string name)
		{
			// FileTypes "jpg, GIF,png" gives {jpg, gif, png}. The extension is compared without
			// its dot and in lower case, so "a.PNG" matches.
			return Array.IndexOf(Setting("FileTypes").ToLower().Replace(" ", "").Split(','), Path.GetExtension(name).TrimStart('.').ToLower()) != -1;
		}

		// a key the settings leave out has the button's default
		string Setting(string key)
		{
			object value = m_Settings[key];
			if (value == null){
				// The key must name a public property of UploadDialogButton. Its value is read
				// from a new instance.
				value = typeof(UploadDialogButton).GetProperty(key).GetValue(new UploadDialogButton(), null);
			}
			return Convert.ToString(value);
		}

		bool IsOn(string key)
		{
			return Convert.ToBoolean(Setting(key));
		}

		int Number(string key)
		{
			return Convert.ToInt32(Setting(key));
		}

		static string Html(string text)
		{
			return HttpUtility.HtmlEncode(text);
		}

		protected override void Render(HtmlTextWriter writer)
		{
			if (m_Settings == null){
				writer.Write("<html><body>This dialog has no settings: open it again from its page.</body></html>");
				return;
			}
			string action = Html(m_Url + HttpUtility.UrlEncode(m_Dir));
			writer.Write("<html><head><title>" + Html(Setting("UploadDirectory") + m_Dir) + "</title>" +
				"<script type=\"text/javascript\">function choose(value){ " +
				((String.Empty).Equals(Setting("ReturnFunction")) ?
					"window.opener.document.getElementById('" + Setting("ControlToFill") + "').value = value;" :
					"window.opener." + Setting("ReturnFunction") + "(value);") +
				" window.close(); }</script></head>" +
				"<body style=\"font-family:" + Html(Setting("FontName")) + ";font-size:" + Html(Setting("FontSize")) + "\">");
			if (m_Message != ""){
				writer.Write("<p><b>" + Html(m_Message) + "</b></p>");
			}
			// The upload form is built once and written first or last, depending on
			// ShowUploadFirst.
			string upload = !IsOn("AllowUpload") ? "" :
				"<form method=\"post\" enctype=\"multipart/form-data\" action=\"" + action + "\"><input type=\"file\" name=\"upload\" /> <input type=\"submit\" name=\"do\" value=\"Upload\" /></form>";
			writer.Write(IsOn("ShowUploadFirst") ? upload : "");
			writer.Write("<p><b>" + Html(Setting("UploadDirectory") + m_Dir) + "</b></p>");
			if (m_Dir != ""){
				string up = m_Dir.TrimEnd('/');
				// Example: dir "a/b/" trims to "a/b", so the parent is "a/". For "a/" the slash
				// index is -1, which gives "", the root.
				writer.Write("<div><a href=\"" + Html(m_Url + HttpUtility.UrlEncode(up.Substring(0, up.LastIndexOf('/') + 1))) + "\">..</a></div>");
			}
			string[] folders = Directory.GetDirectories(m_Folder);
			Array.Sort(folders);
			foreach (string folder in folders){
				string name = Path.GetFileName(folder);
				writer.Write("<div><a href=\"" + Html(m_Url + HttpUtility.UrlEncode(m_Dir + name + "/")) + "\">" + Html(name) + "/</a></div>");
			}
			string[] files = Directory.GetFiles(m_Folder);
			Array.Sort(files);
			foreach (string file in files){
				string name = Path.GetFileName(file);
				// Files of other types are not listed, so they cannot be chosen, renamed or
				// deleted here.
				if (!IsFileType(name)){
					continue;
				}
				// This value goes to choose() and is compared with selectedfile to decide whether
				// the link is bolded.
				string value = IsOn("FileNameOnly") ? name : Setting("UploadDirectory") + m_Dir + name;
				string link = "<a href=\"javascript://\" title=\"" + Html(value) + "\" onclick=\"choose(this.title)\">" + Html(name) + "</a>";
				// Each file has its own form whose hidden field carries its name, so Rename and
				// Delete act on that file.
				writer.Write("<form method=\"post\" action=\"" + action + "\">" +
					(value == Request.QueryString["selectedfile"] ? "<b>" + link + "</b>" : link) +
					"<input type=\"hidden\" name=\"file\" value=\"" + Html(name) + "\" />" +
					(IsOn("AllowEdit") ? " <input type=\"text\" name=\"name\" value=\"" + Html(name) + "\" /><input type=\"submit\" name=\"do\" value=\"Rename\" />" : "") +
					(IsOn("AllowDelete") ? " <input type=\"submit\" name=\"do\" value=\"Delete\" />" : "") +
					"</form>");
			}
			if (IsOn("AllowCreateDirectory")){
				writer.Write("<form method=\"post\" action=\"" + action + "\"><input type=\"text\" name=\"name\" /> <input type=\"submit\" name=\"do\" value=\"Create folder\" /></form>");
			}
			writer.Write((IsOn("ShowUploadFirst") ? "" : upload) + "</body></html>");
		}
	}
}
