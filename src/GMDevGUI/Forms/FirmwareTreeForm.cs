/*
 * A window that shows the contents of a FirmwareList as a tree. The constructor stores the list,
 * trims its root path and builds the whole tree once, so later changes to the list do not appear.
 * Under one root node, each non-empty firmware family gets a branch labelled with counts. Each
 * branch is split by device name, sorted, and most families are also split by device type. Each
 * firmware gets one node, whose children give its package path relative to the root and its
 * creation time. A placeholder node marks an empty list, and skipped files, each with its paired
 * text, close the tree.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using FenvaRex;
using FenvaRex.Firmware;
using GALVITEC.Controls;
using GALVITEC.Forms;
using DorteVel.Collections.Generic;


namespace GMDevGUI.Forms {
	internal class FirmwareTreeForm : Form {
		#region Construction
		public FirmwareTreeForm( FirmwareList firmwareList ) {
			// This creates firmwareTree, which FillTreeView writes into, so it must run before the
			// tree is filled.
			InitializeComponent();
			// firmwareList must not be null, because its Path is read on the next step.
			this._firmwareList = firmwareList;
			// Trailing slashes are trimmed so the prefix length matches package paths when it is cut
			// off in InsertFirmware; a null path becomes empty, which leaves file names whole.
			this._rootPath = _firmwareList.Path != null ? _firmwareList.Path.TrimEnd( PathTrimChars ) : "";
			FillTreeView();
		}
		#endregion Construction



		#region Construction Helpers
		/// <summary>
		/// Being virtual and called from the constructor, an override runs before any subclass
		/// constructor body does, so it can rely only on _firmwareList and _rootPath. Families
		/// always appear in the fixed order v5, v4, v3, v2, Current-Only, BlackBird. The numbers in
		/// brackets count keys, not firmware: for example, "v5 (2)" means two devices, and a device
		/// labelled "A (3)" under v5 has three device types.
		/// </summary>
		protected virtual void FillTreeView() {
			StringBuilder sb = new StringBuilder( "Available Firmware" );
			if ( !string.IsNullOrEmpty( _rootPath ) ) {
				sb.AppendFormat( " ({0})", _rootPath );
			}
			TreeNode root = firmwareTree.Nodes.Add( "root", sb.ToString() );
			TreeNode node;
			if ( _firmwareList.RavenFirmware.Count > 0 ) {
				root.Nodes.Add( "v5", string.Format( "v5 ({0})", _firmwareList.RavenFirmware.Count ) );
				node = root.Nodes[ "v5" ];
				foreach ( string device in _firmwareList.RavenFirmware.Keys.OrderBy( a => a ) ) {
					node.Nodes.Add( device,
					                device + string.Format( " ({0})", _firmwareList.RavenFirmware[ device ].Count ) );
					TreeNode newNode = node.Nodes[ device ];
					// Only the label is upper-cased; the node key keeps the type string as it is.
					foreach ( string deviceType in _firmwareList.RavenFirmware[ device ].Keys.OrderBy( a => a ) ) {
						TreeNode deviceTypeNode = newNode.Nodes.Add( deviceType,
						                                             deviceType.ToUpperInvariant() +
						                                             string.Format( " ({0})",
						                                                            _firmwareList.RavenFirmware[ device ][
						                                                            	deviceType].Count ) );
						// Firmware is not sorted here. InsertFirmware puts each one at index 0, so
						// the items show in the reverse of the collection's order.
						foreach ( IFirmware firmware in _firmwareList.RavenFirmware[ device ][ deviceType ] ) {
							InsertFirmware( firmware, deviceTypeNode, _rootPath );
						}
					}
				}
			}
			if ( _firmwareList.QuetzalFirmware.Count > 0 ) {
				root.Nodes.Add( "v4", string.Format( "v4 ({0})", _firmwareList.QuetzalFirmware.Count ) );
				node = root.Nodes[ "v4" ];
				foreach ( string device in _firmwareList.QuetzalFirmware.Keys.OrderBy( a => a ) ) {
					node.Nodes.Add( device,
					                device + string.Format( " ({0})", _firmwareList.QuetzalFirmware[ device ].Count ) );
					TreeNode newNode = node.Nodes[ device ];
					foreach ( string deviceType in _firmwareList.QuetzalFirmware[ device ].Keys.OrderBy( a => a ) ) {
						TreeNode deviceTypeNode = newNode.Nodes.Add( deviceType,
						                                             deviceType.ToUpperInvariant() +
						                                             string.Format( " ({0})",
						                                                            _firmwareList.QuetzalFirmware[
						                                                            	device][ deviceType ].Count ) );
						foreach ( IFirmware firmware in _firmwareList.QuetzalFirmware[ device ][ deviceType ] ) {
							InsertFirmware( firmware, deviceTypeNode, _rootPath );
						}
					}
				}
			}
			// The v3 and v2 families map each device straight to its firmware list, with no
			// device-type level, so a device's count here is its number of firmware.
			if ( _firmwareList.OwlFirmware.Count > 0 ) {
				root.Nodes.Add( "v3", string.Format( "v3 ({0})", _firmwareList.OwlFirmware.Count ) );
				node = root.Nodes[ "v3" ];
				foreach ( string device in _firmwareList.OwlFirmware.Keys.OrderBy( a => a ) ) {
					node.Nodes.Add( device, device + string.Format( " ({0})", _firmwareList.OwlFirmware[ device ].Count ) );
					TreeNode newNode = node.Nodes[ device ];
					foreach ( IFirmware firmware in _firmwareList.OwlFirmware[ device ] ) {
						InsertFirmware( firmware, newNode, _rootPath );
					}
				}
			}
			if ( _firmwareList.DigiFirmware.Count > 0 ) {
				root.Nodes.Add( "v2", string.Format( "v2 ({0})", _firmwareList.DigiFirmware.Count ) );
				node = root.Nodes[ "v2" ];
				foreach ( string device in _firmwareList.DigiFirmware.Keys.OrderBy( a => a ) ) {
					node.Nodes.Add( device, string.Format( "{0} ({1})", device, _firmwareList.DigiFirmware[ device ].Count ) );
					TreeNode newNode = node.Nodes[ device ];
					foreach ( IFirmware firmware in _firmwareList.DigiFirmware[ device ] ) {
						InsertFirmware( firmware, newNode, _rootPath );
					}
				}
			}
			if ( _firmwareList.EMFirmware.Count > 0 ) {
				root.Nodes.Add( "Current-Only", string.Format( "Current-Only ({0})", _firmwareList.EMFirmware.Count ) );
				node = root.Nodes[ "Current-Only" ];
				foreach ( string device in _firmwareList.EMFirmware.Keys.OrderBy( a => a ) ) {
					node.Nodes.Add( device,
					                string.Format( "{0} ({1})", device, _firmwareList.EMFirmware[ device ].Count ) );
					TreeNode newNode = node.Nodes[ device ];
					// Unlike v5, v4 and BlackBird, type labels in this family keep their original
					// case.
					foreach ( string deviceType in _firmwareList.EMFirmware[ device ].Keys.OrderBy( a => a ) ) {
						newNode.Nodes.Add( deviceType,
						                   string.Format( "{0} ({1})", deviceType,
						                                  _firmwareList.EMFirmware[ device ][ deviceType ].Count ) );
						TreeNode deviceTypeNode = newNode.Nodes[ deviceType ];
						foreach ( IFirmware firmware in _firmwareList.EMFirmware[ device ][ deviceType ] ) {
							InsertFirmware( firmware, deviceTypeNode, _rootPath );
						}
					}
				}
			}
			if ( _firmwareList.BlackBirdFirmware.Count > 0 ) {
				root.Nodes.Add( "BlackBird", string.Format( "BlackBird ({0})", _firmwareList.BlackBirdFirmware.Count ) );
				node = root.Nodes[ "BlackBird" ];
				foreach ( string device in _firmwareList.BlackBirdFirmware.Keys.OrderBy( a => a ) ) {
					node.Nodes.Add( device,
					                device + string.Format( " ({0})", _firmwareList.BlackBirdFirmware[ device ].Count ) );
					TreeNode newNode = node.Nodes[ device ];
					foreach ( string deviceType in _firmwareList.BlackBirdFirmware[ device ].Keys.OrderBy( a => a ) ) {
						TreeNode deviceTypeNode = newNode.Nodes.Add( deviceType,
						                                             deviceType.ToUpperInvariant() +
						                                             string.Format( " ({0})",
						                                                            _firmwareList.BlackBirdFirmware[
						                                                            	device][ deviceType ].Count ) );
						foreach ( IFirmware firmware in _firmwareList.BlackBirdFirmware[ device ][ deviceType ] ) {
							InsertFirmware( firmware, deviceTypeNode, _rootPath );
						}
					}
				}
			}
			// Empty is read from the list itself. The placeholder is added after any family
			// branches and before the skipped files.
			if ( _firmwareList.Empty ) {
				root.Nodes.Add( "No firmware available" );
			}
			if ( _firmwareList.SkippedFiles.Count > 0 ) {
				root.Nodes.Add( "Skipped", string.Format( "Skipped Files ({0})", _firmwareList.SkippedFiles.Count ) );
				node = root.Nodes[ "Skipped" ];
				// Skipped files are sorted by full path. Each file node is keyed by that path and
				// gets one child holding the paired string.
				foreach ( SettableKeyValuePair<FileInfo, string> pair in _firmwareList.SkippedFiles.OrderBy( a => a.Key.FullName ) ) {
					node.Nodes.Add( pair.Key.FullName, pair.Key.FullName );
					node.Nodes[ pair.Key.FullName ].Nodes.Add( pair.Value, pair.Value );
				}
			}
			// Only the root is expanded, so the family branches start collapsed.
			root.Expand();
		}
		/// <summary>
		/// Adds a node for the firmware at the top of node's children, keyed and labelled by its
		/// ToString. Because both inserts go to index 0, the relative path (when present) ends up
		/// above the date line.
		/// </summary>
		protected static void InsertFirmware( IFirmware firmware, TreeNode node, string rootDir ) {
			// Truncate the root directory from the package file path
			string fileName;
			// The prefix is removed by length alone. With rootDir "C:\fw" and package
			// "C:\fw\v5\a.zip", the cut leaves "\v5\a.zip", which the trim turns into "v5\a.zip".
			// A path no longer than rootDir is shown whole, and an empty rootDir keeps the whole
			// path minus any leading slashes.
			if ( rootDir.Length < firmware.FirmwarePackageFile.Length ) {
			    fileName = firmware.FirmwarePackageFile.Substring( rootDir.Length ).TrimStart( PathTrimChars );
			} else {
			    fileName = firmware.FirmwarePackageFile;
			}
			// Short date plus long time, both formatted in the current culture.
			string dateString = string.Format( "{0} {1}", firmware.CreateDate.ToShortDateString(),
			                                   firmware.CreateDate.ToLongTimeString() );

			node.Nodes.Insert( 0, firmware.ToString(), firmware.ToString() );
			node.Nodes[ 0 ].Nodes.Insert( 0, dateString, dateString );
			// The name can be empty, for example with an empty package path and empty rootDir, or
			// with "C:\fw\" under root "C:\fw". In that case only the date line is added.
			if ( !string.IsNullOrEmpty( fileName ) ) {
				node.Nodes[ 0 ].Nodes.Insert( 0, fileName, fileName );
			}
		}
		#endregion Construction Helpers



		#region Cleanup
		/// <summary>
		/// Designer components are disposed only on an explicit Dispose, not from the finalizer
		/// path.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if ( disposing && (components != null) ) {
				components.Dispose();
			}
			base.Dispose( disposing );
		}
		#endregion Cleanup



		/// <summary>
		/// The tree is anchored on all four sides so it resizes with the form, which cannot shrink
		/// below 350 by 350.
		/// </summary>
		private void InitializeComponent() {
			this.firmwareTree = new GALVITEC.Controls.DbTreeView();
			this.SuspendLayout();
			this.firmwareTree.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
						| System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.firmwareTree.Location = new System.Drawing.Point(12, 12);
			this.firmwareTree.Name = "firmwareTree";
			this.firmwareTree.Size = new System.Drawing.Size(310, 288);
			this.firmwareTree.TabIndex = 0;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(334, 312);
			this.Controls.Add(this.firmwareTree);
			this.DoubleBuffered = true;
			this.Font = new System.Drawing.Font("Tahoma", 8.25F);
			this.MinimumSize = new System.Drawing.Size(350, 350);
			this.Name = "FirmwareTreeForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.Text = "Available Firmware";
			this.ResumeLayout(false);
		}



		#region Construction Variables
		/// <summary>
		/// Kept for the form's lifetime; the tree built from it in the constructor is a snapshot.
		/// </summary>
		protected readonly FirmwareList _firmwareList;
		/// <summary>
		/// Firmware root folder without trailing slashes, or empty. It is shown in the root label
		/// and cut from the front of package paths.
		/// </summary>
		protected readonly string _rootPath;
		#endregion Construction Variables



		#region Cleanup Variables
		/// <summary>
		/// Helper variable used when disposing of the form.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		#endregion Cleanup Variables
		protected GALVITEC.Controls.DbTreeView firmwareTree;



		#region Constants
		/// <summary>
		/// Covers both separator styles, so trailing and leading backslashes or forward slashes are
		/// all trimmed.
		/// </summary>
		protected static readonly char[] PathTrimChars = new char[] { '\\', '/' };
		#endregion Constants
	} // end class FirmwareTreeForm
} // end namespace GMDevGUI.Forms
