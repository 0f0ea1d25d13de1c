/*
 * Runs a one-window update: it applies display settings from the updater config, downloads the
 * file named by the "Download" argument into the TEMP or personal folder, unpacks it as a zip
 * archive into the "Path" folder, and then offers to start the "Executable" argument. The Load
 * handler styles the form and starts DownloadFile through a delegate's BeginInvoke, so network and
 * extraction work runs off the UI thread and every control change returns through Invoke. The
 * worker and the Closing handler share m_Extract: while it is true, closing the form does not call
 * Application.Exit. Proxy settings and the archive password also come from the parsed arguments.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Net;
using ICSharpCode.SharpZipLib;
using ICSharpCode.SharpZipLib.Zip;

namespace GarvoNia
{
	/// <summary>
	/// Summary description for frmUpdater.
	/// </summary>
	public class frmUpdater : System.Windows.Forms.Form
	{
		#region Private Variables
		/// <summary>
		/// Parsed command-line arguments, read by key (Download, Path, Password, Executable,
		/// Arguments and the proxy keys); assigned in the constructor and read by both the UI
		/// thread and the download worker.
		/// </summary>
		private CommandLine.Arguments m_Args;
		/// <summary>
		/// True while the downloaded archive is being extracted; frmUpdater_Closing reads it to
		/// decide whether closing the form ends the application.
		/// </summary>
		private bool m_Extract=false;
		/// <summary>
		/// Text shown after a successful extraction when the executable exists; it stays null
		/// unless the config supplies FinishDownloadText, and a built-in message is used then.
		/// </summary>
		private string m_FinishText;
		#endregion
		/// <summary>
		/// Signature used to run DownloadFile asynchronously through BeginInvoke.
		/// </summary>
		delegate void Downloader(string fileName);
		private System.Windows.Forms.PictureBox picStart;
		private System.Windows.Forms.Label lblInfo;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.Button btnRestart;
		private BlendPanel pnlBackground;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public frmUpdater(CommandLine.Arguments args)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			// Made before Load, which Mono raises before it records the window's thread, so that Invoke from DownloadFile always runs on this thread.
			this.CreateHandle();
			m_Args = args;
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
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(frmUpdater));
			this.pnlBackground = new GarvoNia.BlendPanel();
			this.btnRestart = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.lblInfo = new System.Windows.Forms.Label();
			this.picStart = new System.Windows.Forms.PictureBox();
			this.pnlBackground.SuspendLayout();
			this.SuspendLayout();
			// 
			// pnlBackground
			// 
			this.pnlBackground.Controls.Add(this.btnRestart);
			this.pnlBackground.Controls.Add(this.btnCancel);
			this.pnlBackground.Controls.Add(this.lblInfo);
			this.pnlBackground.Controls.Add(this.picStart);
			this.pnlBackground.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pnlBackground.Location = new System.Drawing.Point(0, 0);
			this.pnlBackground.Name = "pnlBackground";
			this.pnlBackground.SecondColor = System.Drawing.SystemColors.Control;
			this.pnlBackground.Size = new System.Drawing.Size(328, 190);
			this.pnlBackground.TabIndex = 4;
			// 
			// btnRestart
			// 
			this.btnRestart.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.btnRestart.BackColor = System.Drawing.SystemColors.Control;
			this.btnRestart.Location = new System.Drawing.Point(88, 160);
			this.btnRestart.Name = "btnRestart";
			this.btnRestart.Size = new System.Drawing.Size(152, 23);
			this.btnRestart.TabIndex = 9;
			this.btnRestart.Text = "&Restart";
			this.btnRestart.Click += new System.EventHandler(this.btnRestart_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnCancel.BackColor = System.Drawing.SystemColors.Control;
			this.btnCancel.Location = new System.Drawing.Point(248, 160);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.TabIndex = 8;
			this.btnCancel.Text = "&Cancel";
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// lblInfo
			// 
			this.lblInfo.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.lblInfo.BackColor = System.Drawing.Color.Transparent;
			this.lblInfo.Location = new System.Drawing.Point(8, 64);
			this.lblInfo.Name = "lblInfo";
			this.lblInfo.Size = new System.Drawing.Size(312, 88);
			this.lblInfo.TabIndex = 7;
			this.lblInfo.Text = "Downloading latest update...";
			this.lblInfo.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// picStart
			// 
			this.picStart.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.picStart.BackColor = System.Drawing.Color.Transparent;
			this.picStart.Image = ((System.Drawing.Image)(resources.GetObject("picStart.Image")));
			this.picStart.Location = new System.Drawing.Point(150, 24);
			this.picStart.Name = "picStart";
			this.picStart.Size = new System.Drawing.Size(28, 28);
			this.picStart.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
			this.picStart.TabIndex = 5;
			this.picStart.TabStop = false;
			// 
			// frmUpdater
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
			this.BackColor = System.Drawing.Color.White;
			this.ClientSize = new System.Drawing.Size(328, 190);
			this.Controls.Add(this.pnlBackground);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.MaximizeBox = false;
			this.Name = "frmUpdater";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Updater";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.frmUpdater_Closing);
			this.Load += new System.EventHandler(this.frmUpdater_Load);
			this.pnlBackground.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		#region Events
		/// <summary>
		/// Blocks the UI thread for one second, then applies the config and starts the download.
		/// Exceptions from either step, including the one loadDetail rethrows for a WebException,
		/// end in a message box, and the cursor is restored even though the download keeps running
		/// in the background.
		/// </summary>
		private void frmUpdater_Load(object sender, System.EventArgs e)
		{
			this.Cursor = Cursors.WaitCursor;
			try
			{
				System.Threading.Thread.Sleep(1000);
				loadConfigValues();
				loadDetail();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			finally
			{
				this.Cursor = Cursors.Default;
			}
		}
		/// <summary>
		/// With no extraction running, the handler unhooks itself before Application.Exit, so the
		/// Closing that Exit raises again for this form does not re-enter it. During extraction the
		/// form closes without ending the application.
		/// </summary>
		private void frmUpdater_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (!m_Extract)
			{
				this.Closing -= new System.ComponentModel.CancelEventHandler(this.frmUpdater_Closing);
				Application.Exit();
			}
		}
		#endregion

		private void loadArguments()
		{
			
		}

		#region Update
		/// <summary>
		/// Each key is looked up in turn, and an empty value keeps the designer default. The icon
		/// is applied only when the value names an existing file. The colour values go to
		/// loadPanelColour with 1 for the panel's BackColor and 2 for its SecondColor.
		/// </summary>
		private void loadConfigValues()
		{
			//Data in the config file that the updater uses to work
			string sValue;

			sValue = Updater.GetConfigValue("ProgramIcon");
			if (sValue != "" && File.Exists(sValue))
			{
				//Load Icon
				this.Icon = new Icon(sValue);
				sValue = string.Empty;
			}
			sValue = Updater.GetConfigValue("ProgramName");
			if (sValue != "")
			{
				this.Text = sValue;
				sValue = string.Empty;
			}
			sValue = Updater.GetConfigValue("DownloadText");
			if (sValue != "")
			{
				this.lblInfo.Text = sValue;
				sValue = string.Empty;
			}
			sValue = Updater.GetConfigValue("RestartButtonText");
			if (sValue != "")
			{
				this.btnRestart.Text = sValue;
				sValue = string.Empty;
			}
			sValue = Updater.GetConfigValue("FinishDownloadText");
			if (sValue != "")
			{
				m_FinishText = sValue;
				sValue = string.Empty;
			}
			//Get Coulour Light
			sValue = Updater.GetConfigValue("BackgroundColourLight");
			if (sValue != "")
			{
				loadPanelColour(1, sValue);
				sValue = string.Empty;
			}
			//Get Coulour Dark
			sValue = Updater.GetConfigValue("BackgroundColourDark");
			if (sValue != "")
			{
				loadPanelColour(2, sValue);
				sValue = string.Empty;
			}
		}
		/// <summary>
		/// Accepts three forms: "#FF8000" goes to ConvertHexToColour and gives (255,128,0);
		/// "10,20,30" splits into three parts and gives FromArgb(10,20,30); "Navy" splits into one
		/// part and goes to Color.FromName. Any panelColour other than 1 sets SecondColor. Every
		/// exception is swallowed, which leaves the colour unchanged.
		/// </summary>
		private void loadPanelColour(int panelColour, string sColour)
		{
			try
			{
				if (sColour.StartsWith("#"))
				{
					//HEX Colour
					sColour = sColour.Substring(1, sColour.Length - 1);
					if (panelColour == 1)
					{
						this.pnlBackground.BackColor = ConvertHexToColour(sColour);
					}
					else
					{
						this.pnlBackground.SecondColor = ConvertHexToColour(sColour);
					}

				}
				else
				{
					//RGB Values split them up
					string[] arrRGB = sColour.Split(Convert.ToChar(","));
					if (arrRGB.Length == 3)
					{
						//Custom Colour
						if (panelColour == 1)
						{
							// FromArgb throws for a component outside 0–255, and Convert.ToInt32
							// throws for non-numeric text; the empty catch absorbs both.
							this.pnlBackground.BackColor = Color.FromArgb(Convert.ToInt32(arrRGB[0]), Convert.ToInt32(arrRGB[1]), Convert.ToInt32(arrRGB[2]));
						}
						else
						{
							this.pnlBackground.SecondColor = Color.FromArgb(Convert.ToInt32(arrRGB[0]), Convert.ToInt32(arrRGB[1]), Convert.ToInt32(arrRGB[2]));
						}
					}
					else
					{
						//System Colour
						if (panelColour == 1)
						{
							this.pnlBackground.BackColor = Color.FromName(sColour);
						}
						else
						{
							this.pnlBackground.SecondColor = Color.FromName(sColour);
						}
					}
				}
			}
			catch
			{
			}
		}
		/// <summary>
		/// Expects exactly six hex digits with the '#' already removed. Any other length, or a pair
		/// that fails to parse, returns Color.Empty. Example: "1A2B3C" gives R=0x1A=26, G=0x2B=43,
		/// B=0x3C=60.
		/// </summary>
		private Color ConvertHexToColour( string hexColor)
		{
			Color defaultColour = Color.Empty;
			if (hexColor.Length != 6)
			{
				return Color.Empty;
			}
			string sRed = hexColor.Substring(0,2);
			string sGreen = hexColor.Substring(2,2);
			string sBlue = hexColor.Substring(4,2);

			try
			{
				int R = Int32.Parse(sRed,System.Globalization.NumberStyles.HexNumber);
				int G = Int32.Parse(sGreen,System.Globalization.NumberStyles.HexNumber);
				int B = Int32.Parse(sBlue,System.Globalization.NumberStyles.HexNumber);
				defaultColour = Color.FromArgb(R, G, B);
				
			}
			catch
			{
				return Color.Empty;
			}
			return defaultColour;
		}
		#endregion
		#region Download
		/// <summary>
		/// With no non-empty Download argument, nothing starts and the initial label and Cancel
		/// button remain. Otherwise the local name is the text after the last '/' of the Download
		/// value, placed in TEMP or, when TEMP is unset, in the personal folder. Example: a value
		/// ending in "/updates/app.zip" with TEMP set gives TEMP\app.zip.
		/// </summary>
		private void loadDetail()
		{
			// Check command line arguments
			this.btnRestart.Visible=false;

			if (m_Args.ContainsKey("Download") && m_Args["Download"]!="")
			{
				try
				{

					string sDownload =m_Args["Download"];
					string[] Entries = sDownload.Split(Convert.ToChar("/"));
					string sFile="";
					if (Entries.Length>0)
					{
						// Split always returns at least one element, so this takes the final
						// segment; a value ending in '/' yields "".
						sFile = Entries[Entries.Length-1];
					}
					if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TEMP")))
					{
						sFile = System.IO.Path.Combine(Environment.GetEnvironmentVariable("TEMP"),sFile);
					}
					else
					{
						sFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),sFile);
					}

					if (sFile!="")
					{
						Downloader _downloader = new Downloader(DownloadFile);
						// BeginInvoke returns at once, so the Load handler finishes while
						// DownloadFile runs on a pool thread and reports its own outcome through
						// Invoke.
						_downloader.BeginInvoke(sFile,null,null);
					}
					else
					{
						throw new Exception("Unable to create a temporary file for the download.\r\nPlease check that a temporary folder exists.");

					}
				}
				catch (System.Net.WebException wex)
				{
					throw new Exception(wex.Status.ToString(),wex);
					
				}
				catch (Exception ex)
				{
					// Other failures relabel Cancel as Close and are reported here without being
					// rethrown.
					this.btnCancel.Text = "&Close";
					MessageBox.Show(ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}
		}

		 
		
		/// <summary>
		/// Streams the response into _fileName in 2048-byte chunks, then extracts it into the Path
		/// folder and updates the UI through Invoke for each outcome. m_Extract is cleared only
		/// after a successful extraction, so it stays true if ExtractAllFiles returns false or
		/// throws.
		/// </summary>
		private void DownloadFile(string _fileName)
		{
			HttpWebResponse myResponse = null;
			FileStream tempFile = null;
			
			try
			{
				WebRequest myRequest=WebRequest.Create(m_Args["Download"]);
				// A null proxy makes the request go out without any proxy.
				myRequest.Proxy = GetProxySettings();
				
				// The cast requires the Download URL to yield an HttpWebResponse. Error statuses
				// such as 404 surface as a WebException, which the first catch below turns into a
				// message.
				myResponse =(HttpWebResponse)myRequest.GetResponse();

				System.IO.Stream resStream = myResponse.GetResponseStream();
				tempFile = System.IO.File.Create(_fileName);

				int bytesSize = 0;
				byte[] downloadBuffer = new byte[2048];
				while((bytesSize = resStream.Read(downloadBuffer,0,downloadBuffer.Length)) >0 )
				{
					tempFile.Write(downloadBuffer,0,bytesSize);
				}

				// Both are closed here so the file is complete before ExtractAllFiles reopens it;
				// the finally block closes them again.
				tempFile.Close();
				myResponse.Close();

				if (File.Exists(_fileName))
				{
					// Set before Cancel is disabled, so a close during extraction does not end the
					// application.
					m_Extract = true;
					this.Invoke((MethodInvoker)delegate
					{
						this.btnCancel.Enabled = false;
						this.lblInfo.Text = "Extracting Files....";
					});

					// ExtractAllFiles shows its own error box for IOExceptions and returns false;
					// other exception types reach the general catch below.
					if (ExtractAllFiles(m_Args["Path"],_fileName))
					{
						m_Extract = false;
						this.Invoke((MethodInvoker)delegate
						{
							this.picStart.Visible = false;
							// With no Executable argument, Restart is relabelled Close, and
							// btnRestart_Click then only closes the form.
							if (m_Args.ContainsKey("Executable")==false || m_Args["Executable"]==string.Empty)
							{
								this.btnRestart.Text = "Close";
								this.lblInfo.Text = "Completed downloading update.";
							}
							else
							{
								if (File.Exists(m_Args["Executable"]))
								{
									this.lblInfo.Text= (!string.IsNullOrEmpty(m_FinishText)?m_FinishText:"Completed downloading update.\r\nClick the Restart button to continue.");
								}
								else
								{
									this.lblInfo.Text = "Completed downloading update, but unable to start\r\n";
									this.lblInfo.Text += "the application because the restart file cannot be located.\r\n";
									this.lblInfo.Text += "Missing file is called:\r\n";
									this.lblInfo.Text += "'" +  m_Args["Executable"] + "'.";
									this.btnRestart.Text = "Close";
								}
							}
							this.btnRestart.Visible=true;
							this.btnCancel.Visible=false;
						});
					}
					else
					{
						this.Invoke((MethodInvoker)delegate
						{
							this.lblInfo.Text = "Unable to complete update. Please contact technical support.";
							this.picStart.Visible = false;
							this.btnCancel.Visible = this.btnCancel.Enabled = true;
						});
					}
				}
			}
			catch (WebException wex)
			{
				string sErrorMsg = string.Empty;
				// The message is chosen by matching text: "proxy" anywhere (case-insensitive)
				// first, then "(404)", and a generic connection message otherwise.
				if (wex.Message.ToLower().IndexOf("proxy") != -1)
				{
					sErrorMsg = "There was a problem connecting to the internet.\r\n\r\n";
					sErrorMsg += "You connect to the internet via a proxy.\r\n";
					sErrorMsg += "But in this case, the updater program does not\r\n";
					sErrorMsg += "have the correct settings for talking to the proxy.";
				}
				else 
					if (wex.Message.IndexOf("(404)") != -1)
				{
					sErrorMsg += "The updater is trying to download a particular\r\n";
					sErrorMsg += "file from the internet. But this file appears\r\n";
					sErrorMsg += "to be missing at the moment!\r\n\r\n";
					sErrorMsg += "The missing file is:\r\n";
					sErrorMsg += "'" + m_Args["Download"] + "'\r\n";
				}
				else
				{
					sErrorMsg = "There was a problem connecting to the internet.\r\n\r\n";
					sErrorMsg += "Please check that you are connected\r\n";
					sErrorMsg += "to the internet and try again.";
				}
				// The label gets the short message; the box also gets wex.Message, appended inside
				// the delegate after the label was set.
				this.Invoke((MethodInvoker)delegate
				{
					this.lblInfo.Text = sErrorMsg;
					sErrorMsg += "\r\n\r\nTechnical Error Description:\r\n";
					sErrorMsg += wex.Message;
					this.picStart.Visible = false;
					MessageBox.Show(sErrorMsg, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
					this.btnCancel.Visible=true;
				});
			}
			catch (Exception ex)
			{
				// Any other failure, such as a failed cast or an exception from ExtractAllFiles
				// that is not an IOException, ends with the support message and a re-enabled
				// Cancel.
				this.Invoke((MethodInvoker)delegate
				{
					this.lblInfo.Text = "Unable to complete update. Please contact technical support.";
					this.picStart.Visible = false;
					MessageBox.Show(ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
					this.btnCancel.Visible = this.btnCancel.Enabled = true;
				});
			}
			finally 
			{
				// These close the handles when an exception skipped the earlier Close calls.
				if (tempFile!=null) tempFile.Close();
				if (myResponse!=null) myResponse.Close();
			}
		
		}
		/// <summary>
		/// Returns true only when every entry was handled and no delete or rename error was
		/// gathered; an empty Folder returns false without opening the archive. Each entry path is
		/// checked with IsInsideFolder, and one that falls outside aborts the run. Existing files
		/// are deleted, or renamed when access is denied; a file that can't be cleared is skipped
		/// and its error gathered for a single report at the end. Files written before a failure
		/// remain on disk.
		/// </summary>
		private bool ExtractAllFiles(string Folder, string FileName)
		{
			bool bResult = false;
			string sErrors = string.Empty;
			ZipInputStream z=null;
			FileStream tempFile = null;
			string sFileName = "";
			if (Folder!="")
			{
				if (!Folder.EndsWith(Path.DirectorySeparatorChar.ToString())) 
				{
					Folder += Path.DirectorySeparatorChar;
				}

				try
				{
					z = new ZipInputStream(File.OpenRead(FileName));
					//Check if Password
					if (m_Args.ContainsKey("Password") && m_Args["Password"]!="")
					{
						z.Password = m_Args["Password"];
					}
					ZipEntry theEntry = z.GetNextEntry();

					while (theEntry !=null)
					{
						if (!theEntry.IsDirectory) 
						{
							sFileName = theEntry.Name;

							// Example: Folder "C:\App\" with entry "..\x.dll" resolves to
							// "C:\x.dll", which fails the prefix test and aborts extraction.
							if (!IsInsideFolder(Folder, Folder + sFileName))
							{
								throw new IOException("The archive entry '" + sFileName + "' lies outside the folder '" + Folder + "'.");
							}

							string[] files = theEntry.Name.Split('/', '\\');
							string newFolder = Folder;
							if (!Directory.Exists(Folder)) Directory.CreateDirectory(Folder);


							// Splits on both '/' and '\' and creates each directory level in turn;
							// "bin/sub/a.dll" creates Folder\bin\ and then Folder\bin\sub\. The
							// last element is the file name, so it is excluded.
							for (int i=0; i<(files.Length-1);i++) 
							{
								newFolder+= files[i];
								if (!newFolder.EndsWith(Path.DirectorySeparatorChar.ToString())) 
								{
									newFolder += Path.DirectorySeparatorChar;
								}

								if (!Directory.Exists(newFolder)) Directory.CreateDirectory(newFolder);
							}

							bool bExtract = true;
							//if existing delete the old file
							if (File.Exists(Folder + sFileName) )
							{
								try
								{
									File.Delete(Folder + sFileName);
									bExtract = true;
								}
								catch (Exception ex)
								{
									bExtract = false;

									// Deletion failures are sorted by the text of the exception
									// message; a message worded differently falls to the generic
									// branch.
									if (ex.Message.ToLower().IndexOf("it is being used by another process") !=-1) 
									{
										sErrors += "Cannot delete file, because it is being used by another process (file:'" + sFileName + "', Folder: '" + Folder +  "')" + "\r\n";

									}
									else if(ex.Message.ToLower().IndexOf("access to the path") != -1 && ex.Message.ToLower().IndexOf("is denied") !=-1)
									{
										try
										{
											// The locked file is moved aside under its name plus a
											// 14-digit local timestamp running from year to
											// second, which frees the original name for the new
											// copy.
											System.IO.File.Move(Folder + sFileName,Folder + sFileName + "." + DateTime.Now.ToString("yyyyMMddHHmmss"));
											bExtract = true;
										}
										catch (Exception ex1)
										{
											//bkup error
											sErrors += "Unable to rename file: (" + Folder +sFileName  + "): " + ex1.Message + "\r\n";

										}
									}
									else
									{
										sErrors += "Problem while trying to delete file (file:'" + sFileName + "', Folder: '" + Folder +  "'):" + "\r\n" + ex.Message + "\r\n";
									}
								}
							}
							// When bExtract is false, the entry's data is not read, and
							// GetNextEntry moves past it.
							if (bExtract)
							{
								tempFile = System.IO.File.Create(Folder + sFileName);

								int bytesSize = 0;
								byte[] downloadBuffer = new byte[2048];
								while((bytesSize = z.Read(downloadBuffer,0,downloadBuffer.Length)) >0 )
								{
									tempFile.Write(downloadBuffer,0,bytesSize);
								}
								tempFile.Close();
						
							}
						}

						theEntry = z.GetNextEntry();
					}
					// The gathered errors become one IOException, so the catch below shows them
					// together and bResult stays false.
					if (sErrors != string.Empty)
					{
						throw new IOException(sErrors);
					}
					bResult = true;
				}
				catch (IOException ex)
				{
					MessageBox.Show("Unable to process update: " + ex.ToString() + "\r\nPlease contact technical support.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
				finally
				{
					if (tempFile != null) tempFile.Close();
					if (z != null) z.Close();
				}
	
			}

			return bResult;
		}
		/// <summary>
		/// Resolves both paths to absolute form, which collapses "..", and tests the prefix against
		/// the folder with a trailing separator, so a sibling such as "C:\AppOld\x" does not match
		/// "C:\App\". Case is ignored.
		/// </summary>
		private static bool IsInsideFolder(string folder, string path)
		{
			string root = Path.GetFullPath(folder);
			if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				root += Path.DirectorySeparatorChar;
			}
			return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}
		#endregion

		#region Cancel / Restart
		/// <summary>
		/// Close raises frmUpdater_Closing, which ends the application unless extraction is
		/// running.
		/// </summary>
		private void btnCancel_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}
		/// <summary>
		/// Starts Executable with the Arguments value, or "" without it, and then closes. If the
		/// start throws, the form stays open so the user can try again. Without an existing
		/// Executable, the button only closes the form.
		/// </summary>
		private void btnRestart_Click(object sender, System.EventArgs e)
		{
			bool bClose=true;
			if (m_Args.ContainsKey("Executable")==true && m_Args["Executable"]!= "" && File.Exists(m_Args["Executable"])==true)
			{
				try
				{
					this.Cursor = Cursors.WaitCursor;
					Process.Start(m_Args["Executable"], (m_Args.ContainsKey("Arguments")==true?m_Args["Arguments"]:""));
				}
				catch (Exception ex)
				{
					bClose = false;
					MessageBox.Show("Unable to start: " + m_Args["Executable"] + "\r\n" + ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error); 
				}
				finally 
				{
					this.Cursor = Cursors.Default;
					if (bClose)
					{
						this.Close();
					}
				}
			}
			else
			{
				 
				this.Close();
			}
		}
		#endregion


		#region Web Methods
		/// <summary>
		/// NumberStyles.Integer allows surrounding whitespace and a leading sign but no decimal
		/// point: "8080" gives true and "80.5" gives false.
		/// </summary>
		private bool checkValidNumber( object num)
		{
			bool bIsNumber= true;
			try
			{
				double.Parse(num.ToString(), System.Globalization.NumberStyles.Integer);
			}
			catch
			{
				bIsNumber = false;
			}
			return bIsNumber;
		}

		/// <summary>
		/// AutoDetect "1" takes the system default proxy. Otherwise a manual proxy needs ProxyHost
		/// and a numeric ProxyPort, with credentials added only when both ProxyUsername and
		/// ProxyPassword are present. Any other combination returns null.
		/// </summary>
		private WebProxy GetProxySettings()
		{

			WebProxy myProxy = null;
			// Check proxy settings
			if (m_Args.ContainsKey("AutoDetect") && m_Args["AutoDetect"].Equals("1") == true)
			{
				// Automatically detect proxy settings
				myProxy = WebProxy.GetDefaultProxy();
			}
			else 
			{
				// Manually set proxy settings
				if (m_Args.ContainsKey("ProxyHost") && m_Args.ContainsKey("ProxyPort") && checkValidNumber(m_Args["ProxyPort"]))
				{
					myProxy = new WebProxy(m_Args["ProxyHost"], Convert.ToInt32(m_Args["ProxyPort"]));
					// Set proxy authentication
					if (m_Args.ContainsKey("ProxyUsername") && m_Args.ContainsKey("ProxyPassword")) 
					{
						myProxy.Credentials = new NetworkCredential(m_Args["ProxyUsername"], m_Args["ProxyPassword"]); 
							
					}
				}
			}

			return myProxy;
		}
		#endregion
	}
}
