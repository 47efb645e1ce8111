using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Resources;
using System.Reflection;

namespace DisplayStatus
{
	/// <summary>
	/// Summary description for StatusForm.
	/// </summary>
	public class StatusForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Localized labels for the tooltip lines, read from the embedded Resources.Strings table.
		/// </summary>
		protected System.Resources.ResourceManager strings;

		private DisplayStatus.ServerState.Server server;
		/// <summary>
		/// The order in which images are added sets their indexes: server nodes use 0 and camera
		/// nodes use 1.
		/// </summary>
		private System.Windows.Forms.ImageList icons = new System.Windows.Forms.ImageList();
		private System.Windows.Forms.Button ButtonClose;
		private System.Windows.Forms.TreeView treeView;
		private System.Windows.Forms.ToolTip toolTip;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;


		public StatusForm()
		{
			Assembly assembly = Assembly.GetExecutingAssembly();
			string baseName = "DisplayStatus";
			strings = new ResourceManager(baseName+".Resources.Strings", assembly);
			// Required designer
			InitializeComponent();

			icons.ImageSize = new System.Drawing.Size(16, 16);
			// Each stream is read from the assembly's manifest resources under the DisplayStatus
			// default namespace, so renaming the namespace or the icon files breaks these lookups.
			icons.Images.Add(new System.Drawing.Bitmap(assembly.GetManifestResourceStream(baseName+".Resources.Server.ico")));
			icons.Images.Add(new System.Drawing.Bitmap(assembly.GetManifestResourceStream(baseName+".Resources.Camera1.ico")));
			icons.Images.Add(new System.Drawing.Bitmap(assembly.GetManifestResourceStream(baseName+".Resources.Input.ico")));

			treeView.ImageList = icons;

			VideoOS.CentralSession.ServerController serverController = VideoOS.CentralSession.ServerController.Instance;
			// Port and credentials come from the Config singleton. The returned Server is the
			// source of every event handled below.
			server = serverController.Add("127.0.0.1", Config.Instance.CentralPort, Config.Instance.CentralUser, Config.Instance.CentralPassword);
			server.NewStatusEvent += new DisplayStatus.ServerState.Server.NewStatusEventDelegate(OnNewStatusEvent);
			server.NewServerStatusEvent += new DisplayStatus.ServerState.Server.NewServerStatusEventDelegate(OnNewServerStatusEvent);
			server.RecheckCameraListEvent += new DisplayStatus.ServerState.Server.RecheckCameraListEventDelegate(OnRecheckCameraListEvent);
			// Force an initial list, may be empty until actual values are received
			OnRecheckCameraListEvent(server);
		}

		private delegate bool OnNewStatus(DisplayStatus.ServerState.Camera camera);
		private bool OnNewStatusEvent(DisplayStatus.ServerState.Camera camera)
		{
			// Drops events that arrive after the tree is disposed, since touching it then would
			// throw.
			if (treeView.IsDisposed)
				return true;
			if (this.InvokeRequired)
			{
				OnNewStatus ons = new OnNewStatus(OnNewStatusEvent);
				// Re-enters this same method on the UI thread, where InvokeRequired is false. The
				// caller gets true at once, before the update runs.
				this.BeginInvoke(ons, new object[]{camera});
				return true;
			}

			// Null when the camera has no node yet, for example before the list has been rebuilt
			// with it. The color change is then skipped.
			TreeNode cameraNode = findCamera(camera);
			if (cameraNode != null)
			{
				// Change color if needed
				cameraNode.ForeColor = CameraColorStatus(camera);
			}

			return true;
		}

		private delegate bool OnNewServerStatus(DisplayStatus.ServerState.Server server);
		private bool OnNewServerStatusEvent(DisplayStatus.ServerState.Server server)
		{
			if (treeView.IsDisposed)
				return true;
			if (this.InvokeRequired)
			{
				OnNewServerStatus ons = new OnNewServerStatus(OnNewServerStatusEvent);
				this.BeginInvoke(ons, new object[]{server});
				return true;
			}

			TreeNode serverNode = findServer(server.GuidHost);
			if (serverNode != null)
			{
				// Change color if needed
				serverNode.ForeColor = ServerColorStatus(server);
				// Besides the color, the label is refreshed from EngineName.
				serverNode.Text = server.EngineName;
			}

			return true;
		}

		private delegate bool OnRecheck(DisplayStatus.ServerState.Server server);
		/// <summary>
		/// Adds the server's root node if it is missing, otherwise clears its children, then
		/// re-adds one child per camera. Any failure is reported in a message box instead of being
		/// thrown to the event source.
		/// </summary>
		internal bool OnRecheckCameraListEvent(DisplayStatus.ServerState.Server server)
		{
			if (treeView.IsDisposed)
				return true;

			try
			{
				if (this.InvokeRequired)
				{
					OnRecheck rec = new OnRecheck(OnRecheckCameraListEvent);
					this.BeginInvoke(rec, new object[]{server});
					return true;
				}

				TreeNode serverNode = findServer(server.GuidHost);
				if (serverNode == null)
				{
					// The tree is Sorted, so the new node is placed by its text rather than
					// appended.
					serverNode = treeView.Nodes.Add(server.EngineName);
					serverNode.ImageIndex = 0;
					serverNode.SelectedImageIndex = 0;
					serverNode.Tag = server;
				}
				else
				{
					serverNode.Nodes.Clear();
				}
				foreach (DisplayStatus.ServerState.Camera camera in server.cameras.Values)
				{
					// Only entries classified as CameraElement get a node.
					if (camera.classification == "CameraElement")
					{
						TreeNode cameraNode = serverNode.Nodes.Add(camera.name);
						cameraNode.Tag = camera;
						// Initial color also starts outage accounting through CameraColorStatus.
						cameraNode.ImageIndex = cameraNode.SelectedImageIndex = 1;
						// Init color
						cameraNode.ForeColor = CameraColorStatus(camera);
					}
				}
				serverNode.Expand();
			}
			catch(Exception e)
			{
				MessageBox.Show("Exception:"+e.Message);
			}
			return true;
		}

		/// <summary>
		/// Linear scan of the root nodes comparing GuidHost strings. It casts every root Tag to
		/// Server, so only Server-tagged nodes may sit at the root.
		/// </summary>
		private TreeNode findServer(Guid guid)
		{
			if (treeView.IsDisposed)
				return null;
			string guidString = guid.ToString();
			foreach (TreeNode node in treeView.Nodes)
			{
				if ( ((DisplayStatus.ServerState.Server)node.Tag).GuidHost.ToString() == guidString)
				{
					return node;
				}
			}
			return null;
		}

		private TreeNode findCamera(DisplayStatus.ServerState.Camera camera)
		{
			// Cameras are located under their own server's node first, then matched by Id.
			TreeNode serverNode = findServer(camera.serverGuid);
			if (serverNode != null)
			{
				foreach (TreeNode node in serverNode.Nodes)
				{
					if ( ((DisplayStatus.ServerState.Camera)node.Tag).Id == camera.Id)
					{
						return node;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Returns the node color and, as a side effect, updates the camera's outage counters.
		/// </summary>
		private Color CameraColorStatus(DisplayStatus.ServerState.Camera camera)
		{
			if (camera.state == "Stopped")
				return Color.Gray;
			if (camera.state == "Disabled")
				return Color.Gray;
			if (camera.state == "Not Responding")
			{
				// An outage is counted and its start tick taken only when it begins. This method
				// runs on every status event and every list rebuild.
				if (camera.offLineTickStart == 0)
				{
					camera.offLineCount++;
					camera.offLineTickStart = DateTime.Now.Ticks;
				}
				return Color.Red;
			}
			
			// Camera good, clear off counting
			if (camera.offLineTickStart != 0)
			{
				// Example: the camera goes Not Responding at tick 1000, so count becomes 1 and
				// start 1000. Later calls leave these alone. When it reports another state at tick
				// 1600, 600 is added to offLineTicks and start goes back to 0.
				camera.offLineTicks += DateTime.Now.Ticks - camera.offLineTickStart;
				camera.offLineTickStart = 0;
			}

			return Color.Green;
		}

		/// <summary>
		/// Any state other than Disabled or Server Responding, including an empty one, shows as
		/// red.
		/// </summary>
		private Color ServerColorStatus(DisplayStatus.ServerState.Server server)
		{
			if (server.ServerState == "Disabled")
				return Color.Gray;
			if (server.ServerState == "Server Responding")
				return Color.Green;
			return Color.Red;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(StatusForm));
			this.ButtonClose = new System.Windows.Forms.Button();
			this.treeView = new System.Windows.Forms.TreeView();
			this.toolTip = new System.Windows.Forms.ToolTip(this.components);
			this.SuspendLayout();
			// 
			// ButtonClose
			// 
			this.ButtonClose.AccessibleDescription = resources.GetString("ButtonClose.AccessibleDescription");
			this.ButtonClose.AccessibleName = resources.GetString("ButtonClose.AccessibleName");
			this.ButtonClose.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("ButtonClose.Anchor")));
			this.ButtonClose.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("ButtonClose.BackgroundImage")));
			this.ButtonClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.ButtonClose.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("ButtonClose.Dock")));
			this.ButtonClose.Enabled = ((bool)(resources.GetObject("ButtonClose.Enabled")));
			this.ButtonClose.FlatStyle = ((System.Windows.Forms.FlatStyle)(resources.GetObject("ButtonClose.FlatStyle")));
			this.ButtonClose.Font = ((System.Drawing.Font)(resources.GetObject("ButtonClose.Font")));
			this.ButtonClose.Image = ((System.Drawing.Image)(resources.GetObject("ButtonClose.Image")));
			this.ButtonClose.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("ButtonClose.ImageAlign")));
			this.ButtonClose.ImageIndex = ((int)(resources.GetObject("ButtonClose.ImageIndex")));
			this.ButtonClose.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("ButtonClose.ImeMode")));
			this.ButtonClose.Location = ((System.Drawing.Point)(resources.GetObject("ButtonClose.Location")));
			this.ButtonClose.Name = "ButtonClose";
			this.ButtonClose.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("ButtonClose.RightToLeft")));
			this.ButtonClose.Size = ((System.Drawing.Size)(resources.GetObject("ButtonClose.Size")));
			this.ButtonClose.TabIndex = ((int)(resources.GetObject("ButtonClose.TabIndex")));
			this.ButtonClose.Text = resources.GetString("ButtonClose.Text");
			this.ButtonClose.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("ButtonClose.TextAlign")));
			this.toolTip.SetToolTip(this.ButtonClose, resources.GetString("ButtonClose.ToolTip"));
			this.ButtonClose.Visible = ((bool)(resources.GetObject("ButtonClose.Visible")));
			this.ButtonClose.Click += new System.EventHandler(this.OnCloseClick);
			// 
			// treeView
			// 
			this.treeView.AccessibleDescription = resources.GetString("treeView.AccessibleDescription");
			this.treeView.AccessibleName = resources.GetString("treeView.AccessibleName");
			this.treeView.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("treeView.Anchor")));
			this.treeView.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("treeView.BackgroundImage")));
			this.treeView.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("treeView.Dock")));
			this.treeView.Enabled = ((bool)(resources.GetObject("treeView.Enabled")));
			this.treeView.Font = ((System.Drawing.Font)(resources.GetObject("treeView.Font")));
			this.treeView.ImageIndex = ((int)(resources.GetObject("treeView.ImageIndex")));
			this.treeView.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("treeView.ImeMode")));
			this.treeView.Indent = ((int)(resources.GetObject("treeView.Indent")));
			this.treeView.ItemHeight = ((int)(resources.GetObject("treeView.ItemHeight")));
			this.treeView.Location = ((System.Drawing.Point)(resources.GetObject("treeView.Location")));
			this.treeView.Name = "treeView";
			this.treeView.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("treeView.RightToLeft")));
			this.treeView.SelectedImageIndex = ((int)(resources.GetObject("treeView.SelectedImageIndex")));
			this.treeView.Size = ((System.Drawing.Size)(resources.GetObject("treeView.Size")));
			this.treeView.Sorted = true;
			this.treeView.TabIndex = ((int)(resources.GetObject("treeView.TabIndex")));
			this.treeView.Text = resources.GetString("treeView.Text");
			this.toolTip.SetToolTip(this.treeView, resources.GetString("treeView.ToolTip"));
			this.treeView.Visible = ((bool)(resources.GetObject("treeView.Visible")));
			this.treeView.MouseMove += new System.Windows.Forms.MouseEventHandler(this.treeView_MouseMove);
			this.treeView.MouseLeave += new System.EventHandler(this.treeView_MouseLeave);
			// 
			// StatusForm
			// 
			this.AcceptButton = this.ButtonClose;
			this.AccessibleDescription = resources.GetString("$this.AccessibleDescription");
			this.AccessibleName = resources.GetString("$this.AccessibleName");
			this.AutoScaleBaseSize = ((System.Drawing.Size)(resources.GetObject("$this.AutoScaleBaseSize")));
			this.AutoScroll = ((bool)(resources.GetObject("$this.AutoScroll")));
			this.AutoScrollMargin = ((System.Drawing.Size)(resources.GetObject("$this.AutoScrollMargin")));
			this.AutoScrollMinSize = ((System.Drawing.Size)(resources.GetObject("$this.AutoScrollMinSize")));
			this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
			this.CancelButton = this.ButtonClose;
			this.ClientSize = ((System.Drawing.Size)(resources.GetObject("$this.ClientSize")));
			this.Controls.Add(this.treeView);
			this.Controls.Add(this.ButtonClose);
			this.Enabled = ((bool)(resources.GetObject("$this.Enabled")));
			this.Font = ((System.Drawing.Font)(resources.GetObject("$this.Font")));
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("$this.ImeMode")));
			this.Location = ((System.Drawing.Point)(resources.GetObject("$this.Location")));
			this.MaximumSize = ((System.Drawing.Size)(resources.GetObject("$this.MaximumSize")));
			this.MinimumSize = ((System.Drawing.Size)(resources.GetObject("$this.MinimumSize")));
			this.Name = "StatusForm";
			this.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("$this.RightToLeft")));
			this.StartPosition = ((System.Windows.Forms.FormStartPosition)(resources.GetObject("$this.StartPosition")));
			this.Text = resources.GetString("$this.Text");
			this.toolTip.SetToolTip(this, resources.GetString("$this.ToolTip"));
			this.Activated += new System.EventHandler(this.OnActivated);
			this.ResumeLayout(false);

		}
		#endregion

		private void OnCloseClick(object sender, System.EventArgs e)
		{
			// Hides rather than closes, so the form, its tree and its event subscriptions stay
			// alive.
			this.Hide();
		}

		private void OnActivated(object sender, System.EventArgs e)
		{
			// Runs on every activation, not just the first.
			VideoOS.CentralSession.ServerController.Instance.AfterLoad();
		}

		private void treeView_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			TreeNode node = treeView.GetNodeAt(e.X, e.Y);
			if (node != null && node.Tag != null && node.Tag is DisplayStatus.ServerState.Camera)
			{
				DisplayStatus.ServerState.Camera camera = node.Tag as DisplayStatus.ServerState.Camera;
				// These ids tell the controller which camera is being hovered. Both are cleared
				// when the mouse is off a camera node.
				VideoOS.CentralSession.ServerController.Instance.StatIdServer = camera.serverGuid.ToString();
				VideoOS.CentralSession.ServerController.Instance.StatIdCamera = camera.guid.ToString();
				// Show new state
				String newToolTipText = "";
				if (camera.StatInfo != null)
				{
					String res = "?";
					String fps = "0";
					// Width must be under 5 characters and height under 6. For example "1920" and
					// "1080" give "1920x1080"; anything longer shows "?".
					if (camera.StatInfo["width"].ToString().Length < 5 && camera.StatInfo["height"].ToString().Length<6)
					{
						res = camera.StatInfo["width"] + "x" + camera.StatInfo["height"];
					}
					// Frame rate is shown only while running is "Yes", otherwise 0.
					if (camera.StatInfo["running"].ToString() == "Yes")
					{
						fps = camera.StatInfo["fps"].ToString();
					}

					newToolTipText += strings.GetString("RESOLUTION")+res + "\r\n";
					newToolTipText += strings.GetString("FPS")+fps + "\r\n";

					newToolTipText += strings.GetString("FRAMECOUNT") + camera.StatInfo["totalframes"] + "\r\n";
					newToolTipText += strings.GetString("RECEIVEDKB") + camera.StatInfo["receivedkbytes"] + "\r\n";
					newToolTipText += strings.GetString("OFFLINE") + camera.StatInfo["notrespondnumber"] + " " + strings.GetString("TIMES")+"\r\n";
					if (camera.state == "Not Responding" && camera.StatInfo["offlinesince"] != null)
					{
						DateTime since = DateTime.Parse(camera.StatInfo["offlinesince"].ToString());
						// Offline time is measured against UtcNow.
						TimeSpan offline = DateTime.UtcNow - since;
						// For example, 1 day 2 h 3 min 4 s formats as "1,02:03:04", while under a
						// day it formats as "02:03:04".
						if (offline.Days > 0)
							newToolTipText += strings.GetString("OFFLINE") + String.Format("{0},{1,2:00}:{2,2:00}:{3,2:00}", offline.Days, offline.Hours, offline.Minutes, offline.Seconds);
						else
							newToolTipText += strings.GetString("OFFLINE") + String.Format("{0,2:00}:{1,2:00}:{2,2:00}", offline.Hours, offline.Minutes, offline.Seconds);
					}
				}
				else
				{
					newToolTipText += strings.GetString("NODATA");
				}
				// Compared first, so mouse moves over an unchanged node don't call SetToolTip
				// again.
				if (toolTip.GetToolTip(treeView) != newToolTipText)
					toolTip.SetToolTip(treeView, newToolTipText);
				return;
			}
			// Hide tip
			toolTip.SetToolTip(treeView, "");
			VideoOS.CentralSession.ServerController.Instance.StatIdServer = null;
			VideoOS.CentralSession.ServerController.Instance.StatIdCamera = null;
		}

		private void treeView_MouseLeave(object sender, System.EventArgs e)
		{
			toolTip.SetToolTip(treeView, "");
			VideoOS.CentralSession.ServerController.Instance.StatIdServer = null;
			VideoOS.CentralSession.ServerController.Instance.StatIdCamera = null;
		}
	}
}
