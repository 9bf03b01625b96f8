/*
 * A server control that renders a link or button which opens UploadDialog.aspx in a popup window,
 * and hands the dialog its settings through Session or Application state. OnPreRender finds the
 * target TextBox named by ControlToFill, unless a ReturnFunction is set, and builds the popup URL
 * and onclick script. It also wires the TextBox so that clicking it opens the popup. Render, Link
 * and JavascriptLink call RegisterSession, which packs the dialog options into a Hashtable. The
 * Hashtable is stored under "UpldDlg" plus the same id that the popup URL carries. A designer
 * class draws a static preview.
 */
using System;
using System.Web;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Collections;
using System.Resources;

using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.Design;
namespace EvdaLor.Web.UI.Controls
{
	/// <summary>
	/// ASP.NET replaces {0} with the tag prefix when the control is dropped from the toolbox.
	/// </summary>
	[ToolboxData("<{0}:UploadDialogButton ControlToFill='' runat=server></{0}:UploadDialogButton>")]
	[ToolboxBitmap(typeof(UploadDialogButton),"UploadDialogButton.ico")]
	[Designer(typeof(UploadDialogButtonDesigner))]

	public class UploadDialogButton : Literal
	{

		public UploadDialogButton()
		{

		}

		/// <summary>
		/// Set only by OnPreRender; RegisterSession reads its ClientID when ReturnFunction is
		/// empty, so OnPreRender must have run before that.
		/// </summary>
		TextBox _tb = null;

		/// <summary>
		/// Caption of the input button rendered when Text is empty.
		/// </summary>
		string m_Value = " ... ";
		/// <summary>
		/// The field initializer bypasses the property setter, so this default stays relative and
		/// never gets the application path prefix.
		/// </summary>
		string m_UploadDirectory = "images/";
		string m_ControlToFill;
		/// <summary>
		/// The client script and the popup URL, built by OnPreRender (onClick also by the
		/// ReturnFunction setter); an empty link tells the Link and JavascriptLink getters that
		/// OnPreRender has not run yet.
		/// </summary>
		string onClick = "";
		string link = "";
		bool m_FileNameOnly = false;
		/// <summary>
		/// -1 is the default for every size and byte limit and is passed to the dialog as the
		/// string "-1".
		/// </summary>
		int m_MaxWidth = -1;
		int m_MaxHeight = -1;
		int m_TotalWidth = -1;
		int m_TotalHeight = -1;
		int m_MinWidth = -1;
		int m_MinHeight = -1;
		int m_MaxBytes = -1;
		string m_FileTypes = "jpg,gif,png";
		bool m_AllowUpload = true;
		bool m_ShowUploadFirst = false;
		bool m_AllowDelete = false;
		bool m_AllowEdit = false;
		bool m_AllowCreateDirectory = false;
		string m_ReturnFunction = String.Empty;
		string m_PreselectedFile = String.Empty;
		string m_FontName = "Verdana, Helvetica, Sans";
		string m_FontSize = "11px";
		bool m_DemoMode = false;
		/// <summary>
		/// Only "Session" and "Application" cause RegisterSession to store anything; any other
		/// value, "Config" included, stores nothing.
		/// </summary>
		string m_DataStore = "Session";
		/// <summary>
		/// Null omits the class attribute entirely, while an empty string renders class="".
		/// </summary>
		string m_CssClass = null;
		bool m_ShowExceptions = false;

        /// <summary>
        /// Created lazily on first lookup in GetResourceStringFromResourceManager.
        /// </summary>
        private ResourceManager m_ResourceManager;

		[
		Category("Appearance"),
		DefaultValue(" ... "),
		Bindable(true),
		Description("Gets/sets the Value.")
		]
		public string Value
		{
			get { return m_Value; }
			set { m_Value = value; }
		}

		[
		Category("Data"),
		DefaultValue("images/"),
		Bindable(true),
		Description("Gets/sets the UploadDirectory.")
		]
		public string UploadDirectory
		{
			get { return m_UploadDirectory; }
			set 
			{ 
				// The value must not be null. A relative path is prefixed with the application
				// path, e.g. ApplicationPath "/app" and "uploads/" gives "/app/uploads/", and at
				// root "/" gives "/uploads/". Paths starting with "/" or ".", and any value set
				// with no HttpContext (as in the designer), are kept unchanged.
				if (value.Length>0){
					if (value.Substring(0,1)!="/" && value.Substring(0,1)!="."){
						if (HttpContext.Current!=null){
							m_UploadDirectory = 
								HttpContext.Current.Request.ApplicationPath + 
								(HttpContext.Current.Request.ApplicationPath!="/" ? "/":"") +
								value;
						}else{
							m_UploadDirectory = value;
						}						
					}else{m_UploadDirectory = value;}
				}else{
					m_UploadDirectory = value;
				}
			}
		}

		[
		Category("Behavior"),
		DefaultValue(""),
		TypeConverter(typeof(ValidatedControlConverter)),
		Description("Gets/sets the ControlToFill.")
		]
		public string ControlToFill
		{
			get { return m_ControlToFill; }
			set { m_ControlToFill = value; }
		}

		[
		Category("Data"),
		DefaultValue("false"),
		Bindable(true),
		Description("Gets/sets the FileNameOnly.")
		]
		public bool FileNameOnly
		{
			get { return m_FileNameOnly; }
			set { m_FileNameOnly = value; }
		}

		[
		Category("Data"),
		DefaultValue("-1"),
		Bindable(true),
		Description("Gets/sets the MaxWidth.")
		]
		public int MaxWidth
		{
			get { return m_MaxWidth; }
			set { m_MaxWidth = value; }
		}

		[
		Category("Data"),
		DefaultValue("-1"),
		Bindable(true),
		Description("Gets/sets the MaxHeight.")
		]
		public int MaxHeight
		{
			get { return m_MaxHeight; }
			set { m_MaxHeight = value; }
		}

		[
		Category("Data"),
		DefaultValue("-1"),
		Bindable(true),
		Description("Gets/sets the TotalWidth.")
		]
		public int TotalWidth
		{
			get { return m_TotalWidth; }
			set 
			{ 
				// Sets min, max and total together, so 200 yields MinWidth = MaxWidth = 200; a
				// later MinWidth or MaxWidth assignment overrides its half, so markup attribute
				// order matters.
				m_TotalWidth = value;
				m_MinWidth = value;
				m_MaxWidth = value;
			}
		}

		[
		Category("Data"),
		DefaultValue("-1"),
		Bindable(true),
		Description("Gets/sets the TotalHeight.")
		]
		public int TotalHeight
		{
			get { return m_TotalHeight; }
			set 
			{ 
				m_TotalHeight = value;
				m_MinHeight = value;
				m_MaxHeight = value;
			}
		}

		[
		Category("Data"),
		DefaultValue("-1"),
		Bindable(true),
		Description("Gets/sets the MinWidth.")
		]
		public int MinWidth
		{
			get { return m_MinWidth; }
			set { m_MinWidth = value; }
		}

		[
		Category("Data"),
		DefaultValue("-1"),
		Bindable(true),
		Description("Gets/sets the MinHeight.")
		]
		public int MinHeight
		{
			get { return m_MinHeight; }
			set { m_MinHeight = value; }
		}

		[
		Category("Data"),
		DefaultValue("-1"),
		Bindable(true),
		Description("Gets/sets the MaxBytes.")
		]
		public int MaxBytes
		{
			get { return m_MaxBytes; }
			set { m_MaxBytes = value; }
		}

		[
		Category("Data"),
		DefaultValue("jpg,gif,png"),
		Bindable(true),
		Description("Sets the FileTypes.")
		]
		public string FileTypes
		{
			get { return m_FileTypes; }
			set {m_FileTypes = value;}
		}

		[
		Category("Data"),
		DefaultValue("true"),
		Bindable(true),
		Description("Gets/sets the AllowUpload.")
		]
		public bool AllowUpload
		{
			get { return m_AllowUpload; }
			set { m_AllowUpload = value; }
		}

		[
		Category("Appearance"),
		DefaultValue("false"),
		Bindable(true),
		Description("Gets/sets the ShowUploadFirst.")
		]
		public bool ShowUploadFirst
		{
			get { return m_ShowUploadFirst; }
			set { m_ShowUploadFirst = value; }
		}	

		[
		Category("Data"),
		DefaultValue("false"),
		Bindable(true),
		Description("Gets/sets the AllowDelete.")
		]
		public bool AllowDelete
		{
			get { return m_AllowDelete; }
			set { m_AllowDelete = value; }
		}

		[
		Category("Data"),
		DefaultValue("false"),
		Bindable(true),
		Description("Gets/sets the AllowEdit.")
		]
		public bool AllowEdit
		{
			get { return m_AllowEdit; }
			set { m_AllowEdit = value; }
		}

		[
		Category("Data"),
		DefaultValue("false"),
		Bindable(true),
		Description("Gets/sets the AllowCreateDirectory.")
		]
		public bool AllowCreateDirectory
		{
			get { return m_AllowCreateDirectory; }
			set { m_AllowCreateDirectory = value; }
		}


		[
		Description("Gets/sets the ReturnFunction.")
		]
		public string ReturnFunction
		{
			get { return m_ReturnFunction;}
			set 
			{
				// "pick()" becomes "pick". The script embeds PreselectedFile as it is at this
				// moment, and OnPreRender later rebuilds onClick with the current value and a
				// different window size.
				m_ReturnFunction = value.Replace("()",""); 
				this.onClick = "var host = window.open('UploadDialog.aspx?Id=" +
					m_ReturnFunction + "&selectedfile=" + m_PreselectedFile + 
					"', 'browse', 'width=700,height=400,status=yes,resizable=yes'); host.focus();";
			}
		}


		[
		Description("Gets/sets the PreselectedFile.")
		]
		public string PreselectedFile
		{
			get { return m_PreselectedFile;}
			set { m_PreselectedFile = value;}
		}

		[
		Description("Gets/sets the FontName.")
		]
		public string FontName
		{
			get { return m_FontName;}
			set { m_FontName = value;}
		}

		[
		Description("Gets/sets the FontSize.")
		]
		public string FontSize
		{
			get { return m_FontSize;}
			set { m_FontSize = value;}
		}

		[
		Description("Gets/sets the JavascriptLink.")
		]
		public string JavascriptLink
		{
			// If the URL has not been built yet, this runs OnPreRender immediately, so the script
			// can be read before the page reaches its own prerender stage; it also stores the
			// dialog settings before returning.
			get{ 
				if ((String.Empty).Equals(link)) this.OnPreRender(EventArgs.Empty);
				RegisterSession();
				return onClick;
			}
		}

		[
		Description("Gets/sets the Link.")
		]
		public string Link
		{
			get { 
				// Same early OnPreRender call and settings registration as JavascriptLink,
				// returning the bare popup URL instead of the script.
				if ((String.Empty).Equals(link)) this.OnPreRender(EventArgs.Empty);
				RegisterSession();
				return link; 
			}
		}

		[
		DefaultValue("false"),
		Bindable(true),
		Category("Appearance"),
		Description("Gets/sets the DemoMode."),
		]
		public bool DemoMode
			{
				get {return m_DemoMode;}
				set {m_DemoMode = value;}
			}

		[
		Description("Gets/sets the DataStore.[Session|Application|Config]")
		]
		public string DataStore
		{
			get{ return m_DataStore; }
			set{ m_DataStore = value; }
		}

		[
		Category("Appearance"),
		DefaultValue(""),
		Bindable(true),
		Description("Gets/sets the CssClass.")
		]
		public string CssClass
		{
			get { return m_CssClass; }
			set { m_CssClass = value; }
		}
		
		[
		Description("Gets/sets the ShowExceptions.")
		]
		public bool ShowExceptions
		{
			get {return m_ShowExceptions;}
			set {m_ShowExceptions = value;}
		}

		protected override void OnPreRender(EventArgs e)
		{
			// Searches the page first, then the parent naming container. A found control that is
			// not a TextBox makes the cast throw.
			this._tb = (TextBox)this.Page.FindControl(m_ControlToFill);
			if (this._tb == null)
			{
				this._tb = (TextBox)this.Parent.FindControl(m_ControlToFill);
				// Failing to find the TextBox is an error only when no ReturnFunction is set. The
				// message comes from the System.Web resource, formatted with the ControlToFill
				// value, the property name and this control's ID.
				if (this._tb == null && (String.Empty).Equals(m_ReturnFunction))
				{
                    throw new HttpException(FormatResourceString("Validator_control_not_found", this.ControlToFill, "ControlToFill", this.ID));
				}
			}

			//ensure that we have a return function, if not use the HTML textbox
			if ((String.Empty).Equals(m_ReturnFunction)){
				// Uses the server-side ControlToFill id, the same suffix RegisterSession uses for
				// its storage key, so the URL and the stored settings match.
				this.link = "UploadDialog.aspx?Id=" + this.m_ControlToFill;
				// The popup URL is built on the client at click time. With ControlToFill "txtImg"
				// and the textbox holding "a.jpg", the script opens
				// "UploadDialog.aspx?Id=txtImg&selectedfile=a.jpg"; with an empty textbox it opens
				// just "?Id=txtImg".
				this.onClick = "var host = window.open('UploadDialog.aspx?Id=" +
					this.m_ControlToFill + "' + ((document.getElementById('" + this._tb.ClientID + "').value!='') ? '&selectedfile=' + document.getElementById('" + this._tb.ClientID + "').value : ''), 'browse', 'width=750,height=370,status=yes,resizable=yes'); host.focus();";
				// Suppresses typing, and the click handler blurs the box and opens the popup.
				this._tb.Attributes.Add("onkeydown", "return false;");
				this._tb.Attributes.Add("onClick", "this.blur();" + this.onClick);
			}else{
				// With a ReturnFunction, the preselected file is fixed on the server from
				// PreselectedFile instead of read from a textbox.
				this.link = "UploadDialog.aspx?Id=" + this.m_ReturnFunction;
				this.onClick = "var host = window.open('UploadDialog.aspx?Id=" +
					this.m_ReturnFunction + "&selectedfile=" + m_PreselectedFile + 
					"', 'browse', 'width=750,height=370,status=yes,resizable=yes'); host.focus();";
			}
		}

		protected override void Render(HtmlTextWriter writer)
		{
			// Settings are written on every render, replacing whatever an earlier request stored
			// under the same key.
			this.RegisterSession();
			if (!(String.Empty).Equals(this.Text))
			{
				// The href does nothing; onClick carries the whole popup script.
				writer.Write("<a href=\"javascript://\"" + 
					(m_CssClass!=null ? " class=\"" + m_CssClass + "\"" : "") + 
					" onClick=\"" + 
					onClick + "\">" + Text + "</a>");
			}else{
				writer.Write("<input type=\"button\" value=\"" + m_Value + "\"" + 
					(m_CssClass!=null ? " class=\"" + m_CssClass + "\"" : "") + 
					" onClick=\"" + 
					onClick + "\" />");
			}
				
		}

		private void RegisterSession()
		{
			// A fresh table each call; values are strings except ShowExceptions, which is stored
			// as a bool.
			Hashtable oHashTable = new Hashtable();
			if ((String.Empty).Equals(this.m_ReturnFunction))
			{
				oHashTable.Add("ControlToFill", this._tb.ClientID);
				oHashTable.Add("ReturnFunction", this.m_ReturnFunction);
			}else{
				oHashTable.Add("ControlToFill", this.m_ReturnFunction);
				oHashTable.Add("ReturnFunction", this.m_ReturnFunction);
			}
			oHashTable.Add("ShowExceptions", this.m_ShowExceptions);
			oHashTable.Add("UploadDirectory", this.m_UploadDirectory);
			oHashTable.Add("AllowUpload",this.m_AllowUpload.ToString());
			oHashTable.Add("ShowUploadFirst",this.m_ShowUploadFirst.ToString());
			oHashTable.Add("MaxWidth",this.MaxWidth.ToString());
			oHashTable.Add("MinWidth", this.m_MinWidth.ToString());
			oHashTable.Add("MaxHeight",this.m_MaxHeight.ToString());
			oHashTable.Add("MinHeight", this.m_MinHeight.ToString());
			oHashTable.Add("MaxBytes", this.m_MaxBytes.ToString());
			oHashTable.Add("AllowEdit",this.m_AllowEdit.ToString());
			oHashTable.Add("AllowDelete", this.m_AllowDelete.ToString());
			oHashTable.Add("AllowCreateDirectory", this.m_AllowCreateDirectory.ToString());
			oHashTable.Add("FileTypes",this.m_FileTypes);
			oHashTable.Add("FileNameOnly", this.m_FileNameOnly.ToString());
			oHashTable.Add("DemoMode",this.m_DemoMode.ToString());
			oHashTable.Add("FontName",this.m_FontName);
			oHashTable.Add("FontSize",this.m_FontSize);			
			// Key examples: ControlToFill "txtImg" gives "UpldDlgtxtImg", ReturnFunction "pick"
			// gives "UpldDlgpick". Application state is shared by all users, so controls with the
			// same id there overwrite each other's settings.
			if (this.m_DataStore=="Session")
			{
				if ((String.Empty).Equals(this.m_ReturnFunction)){
					HttpContext.Current.Session["UpldDlg" + this.m_ControlToFill] = oHashTable;
				}else{
					HttpContext.Current.Session["UpldDlg" + this.m_ReturnFunction] = oHashTable;
				}
			}
			else if (this.m_DataStore=="Application")
			{
				if ((String.Empty).Equals(this.m_ReturnFunction))
				{
					HttpContext.Current.Application["UpldDlg" + this.m_ControlToFill] = oHashTable;
				}else{
					HttpContext.Current.Application["UpldDlg" + this.m_ReturnFunction] = oHashTable;
				}
			}
		}

        private string GetResourceStringFromResourceManager(string key)
        {
            if (m_ResourceManager == null)
            {
                // Reads the framework's own "System.Web" resources from the assembly containing
                // HttpRuntime; a null culture in GetString means the current UI culture.
                m_ResourceManager = new ResourceManager("System.Web", typeof(HttpRuntime).Module.Assembly);
            }

            return m_ResourceManager.GetString(key, null);
        }

        
        /// <summary>
        /// Returns null when the key has no resource string, which leaves the thrown HttpException
        /// without a message.
        /// </summary>
        private string FormatResourceString(string key, string arg0, string arg1, string arg2)
        {
            string resourceString = GetResourceStringFromResourceManager(key);

            if (resourceString != null)
            {
                return string.Format(resourceString, arg0, arg1, arg2);
            }

            return null;
        }
	}

	/// <summary>
	/// Supplies the design-surface preview for UploadDialogButton.
	/// </summary>
	public class UploadDialogButtonDesigner : ControlDesigner
	{
		/// <summary>
		/// Mirrors Render's choice between anchor and button using Text, Value and CssClass, but
		/// without any onclick script, so nothing runs in the designer.
		/// </summary>
		public override string GetDesignTimeHtml()
		{
			string link = ((UploadDialogButton)this.Component).Text;
			string button = ((UploadDialogButton)this.Component).Value;
			string cssc = ((UploadDialogButton)this.Component).CssClass;
			if (!(String.Empty).Equals(link))
			{
				return "<a href=\"javascript://\"" + (cssc!=null ? " class=\"" + cssc + "\"" : "") + " >" + link + "</a>";
			}else{
				return "<input type=\"button\" value=\"" + button + "\"" + (cssc!=null ? " class=\"" + cssc + "\"" : "") + " />";
			}
		}
	}

}
