/*
 * Drives the file list's right-click menu, the actions behind its items, in-place renaming and two
 * hand-built dialogs. OnContextMenuOpening stores the target in shared fields (_contextPath,
 * _contextIsDirectory, _contextRowIndex, _contextTargetsBreadcrumb) and sets which menu items
 * show. The click handlers then read those fields instead of re-reading the selection, except
 * copy, cut and properties, which read every selected row when several are selected. Row data
 * comes from the native scanner by index; paths have StripNtPrefix applied and a trailing
 * backslash trimmed. A name recorded in _renamedNames by CommitRename replaces the scanner's last
 * path component. Renaming runs RenameSelected to overlay a TextBox, then CommitRename or
 * CancelRename to remove it.
 */
using System.Collections.Specialized;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace DiskClaimerExplorer;

public partial class MainForm
{
	/// <summary>
	/// Cancels the menu when there is no scan or the click misses a row. The breadcrumb branch uses
	/// _contextPath and _contextIsDirectory as they were before opening, and clears
	/// _contextFromBreadcrumb so the next opening goes through the row hit test.
	/// </summary>
	private void OnContextMenuOpening(object? sender, System.ComponentModel.CancelEventArgs e)
	{
		if (_scanHandle == IntPtr.Zero) { e.Cancel = true; return; }

		if (_contextFromBreadcrumb)
		{
			_contextFromBreadcrumb = false;
			_contextTargetsBreadcrumb = true;
			_ctxOpenFile.Visible = !_contextIsDirectory;
			_ctxOpenFolder.Visible = _contextIsDirectory;
			_ctxOpenLocation.Visible = true;
			_ctxOpenLocation.Text = _contextIsDirectory ? "Open Folder Location" : "Open File Location";
			// Menu items are addressed by fixed index, so inserting or reordering items in the
			// menu shifts every index used here and below; indices 11 and 12 are never changed by
			// this method.
			_contextMenu.Items[3].Visible = false;
			for (int i = 4; i <= 9; i++)
				_contextMenu.Items[i].Visible = true;
			_contextMenu.Items[4].Text = _contextIsDirectory ? "Copy Folder" : "Copy File";
			_contextMenu.Items[5].Text = _contextIsDirectory ? "Cut Folder" : "Cut File";
			_contextMenu.Items[10].Visible = true;
			_contextMenu.Items[13].Visible = true;
			_contextMenu.Items[14].Visible = true;
			return;
		}

		// The target row is the one under the cursor when the menu opens, converted to list
		// coordinates, which need not be the focused or first selected row.
		Point clientPos = _listView.PointToClient(Cursor.Position);
		var hit = _listView.HitTest(clientPos);
		if (hit.Item != null)
		{
			EnsurePathsLoaded();
			int row = hit.Item.Index;
			_contextTargetsBreadcrumb = false;
			_contextRowIndex = row;
			// A zero return means the row was read; otherwise the path is cleared so the
			// path-based handlers return early.
			if (NativeMethods.scanner_get_row(_scanHandle, ToScannerIndex(row), out var ffiRow) == 0)
			{
				_contextPath = NativeMethods.GetFfiString(ffiRow.FullPathPtr, ffiRow.FullPathLen);
				_contextIsDirectory = ffiRow.IsDirectory != 0;
				// The scanner's path still ends in the old name, so the new name replaces the last
				// component, e.g. "C:\a\old.txt" has parent "C:\a" and becomes "C:\a\new.txt".
				if (_renamedNames.TryGetValue(ffiRow.MftIndex, out var renamedName))
				{
					string? parentDir = System.IO.Path.GetDirectoryName(StripNtPrefix(_contextPath).TrimEnd('\\'));
					if (parentDir != null)
						_contextPath = System.IO.Path.Combine(parentDir, renamedName);
				}
			}
			else
			{
				_contextPath = "";
				_contextIsDirectory = false;
			}
		}
		else
		{
			e.Cancel = true; return;
		}

		// With several rows selected, single-item actions are hidden and items 4 and 5 get counted
		// labels; item 3 needs both a single row and the search view.
		bool multi = _listView.SelectedIndices.Count > 1;
		bool isSearch = IsSearchView;
		_ctxOpenFile.Visible = !multi && !_contextIsDirectory;
		_ctxOpenFolder.Visible = !multi && _contextIsDirectory;
		_ctxOpenLocation.Visible = !multi;
		_contextMenu.Items[3].Visible = !multi && isSearch;
		_contextMenu.Items[4].Visible = true;
		_contextMenu.Items[5].Visible = true;
		_contextMenu.Items[6].Visible = !multi;
		_contextMenu.Items[7].Visible = !multi;
		_contextMenu.Items[8].Visible = !multi;
		_contextMenu.Items[9].Visible = !multi;
		_contextMenu.Items[10].Visible = !multi;
		_contextMenu.Items[13].Visible = true;
		_contextMenu.Items[14].Visible = true;
		if (!multi)
		{
			_ctxOpenLocation.Text = _contextIsDirectory ? "Open Folder Location" : "Open File Location";
			_contextMenu.Items[4].Text = _contextIsDirectory ? "Copy Folder" : "Copy File";
			_contextMenu.Items[5].Text = _contextIsDirectory ? "Cut Folder" : "Cut File";
		}
		else
		{
			_contextMenu.Items[4].Text = $"Copy {_listView.SelectedIndices.Count} Items";
			_contextMenu.Items[5].Text = $"Cut {_listView.SelectedIndices.Count} Items";
		}
	}

	/// <summary>
	/// Does nothing unless DebugEnabled; each line gets a local-time stamp and the list scrolls so
	/// the newest line is visible.
	/// </summary>
	private void AppLog(string msg)
	{
		if (!DebugEnabled) return;
		string line = $"[{DateTime.Now:HH:mm:ss}] {msg}";
		_logList.Items.Add(line);
		if (_logList.Items.Count > 0)
			_logList.TopIndex = _logList.Items.Count - 1;
	}

	/// <summary>
	/// Asks Explorer to open the parent folder with the item highlighted; if starting it throws,
	/// opens the parent folder through the shell instead, and a second failure is only logged.
	/// </summary>
	private void OnContextOpenExplorer(object? sender, EventArgs e)
	{
		if (string.IsNullOrEmpty(_contextPath)) { AppLog("Open Explorer: _contextPath is empty"); return; }
		try
		{
			string cleanPath = StripNtPrefix(_contextPath).TrimEnd('\\');
			AppLog($"Open Explorer: selecting '{cleanPath}'");
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
			{
				FileName = "explorer.exe",
				Arguments = "/select,\"" + cleanPath + "\"",
				UseShellExecute = true
			});
		}
		catch (Exception ex)
		{
			AppLog($"Open Explorer: /select FAILED - {ex.Message}");
			try
			{
				string cleanPath = StripNtPrefix(_contextPath).TrimEnd('\\');
				string? folder = System.IO.Path.GetDirectoryName(cleanPath);
				if (!string.IsNullOrEmpty(folder))
					System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
					{
						FileName = folder,
						UseShellExecute = true
					});
			}
			catch (Exception ex2) { AppLog($"Open Explorer: FAILED - {ex2.Message}"); }
		}
	}

	/// <summary>
	/// Opens the file with its shell association; if that throws, the quoted path is handed to
	/// OpenWith.exe, and only a failure of that second attempt is logged.
	/// </summary>
	private void OnContextOpenFile(object? sender, EventArgs e)
	{
		if (string.IsNullOrEmpty(_contextPath) || _contextIsDirectory) return;
		string cleanPath = StripNtPrefix(_contextPath).TrimEnd('\\');
		try
		{
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
			{
				FileName = cleanPath,
				UseShellExecute = true
			});
		}
		catch
		{
			try
			{
				System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
				{
					FileName = "OpenWith.exe",
					Arguments = "\"" + cleanPath + "\"",
					UseShellExecute = true
				});
			}
			catch (Exception ex) { AppLog($"Open File: FAILED - {ex.Message}"); }
		}
	}

	private void OnContextOpenFolder(object? sender, EventArgs e)
	{
		if (string.IsNullOrEmpty(_contextPath) || !_contextIsDirectory) return;
		ShellNavigation.OpenFolder(StripNtPrefix(_contextPath).TrimEnd('\\'));
	}

	/// <summary>
	/// Clipboard calls throw ExternalException when the clipboard cannot be opened; this turns that
	/// into false so callers can report it, while other exceptions still propagate.
	/// </summary>
	private bool SafeClipboard(Action op)
	{
		try { op(); return true; }
		catch (ExternalException) { return false; }
	}

	private void OnContextCopyName(object? sender, EventArgs e)
	{
		if (string.IsNullOrEmpty(_contextPath)) return;
		string cleanPath = StripNtPrefix(_contextPath).TrimEnd('\\');
		// When the trimmed path has no final name component, nothing is copied.
		string name = System.IO.Path.GetFileName(cleanPath);
		if (!string.IsNullOrEmpty(name))
			SafeClipboard(() => Clipboard.SetText(name));
	}

	private void OnContextCopyPath(object? sender, EventArgs e)
	{
		if (string.IsNullOrEmpty(_contextPath)) return;
		string cleanPath = StripNtPrefix(_contextPath).TrimEnd('\\');
		SafeClipboard(() => Clipboard.SetText(cleanPath));
	}

	private void OnContextCopySize(object? sender, EventArgs e)
	{
		if (_scanHandle == IntPtr.Zero) return;

		// A known row index gives the size directly; with a negative index the method falls back
		// to a linear search over all scanner rows, indexed directly without ToScannerIndex, and
		// the first row whose path equals _contextPath is used.
		if (_contextRowIndex >= 0)
		{
			if (NativeMethods.scanner_get_row(_scanHandle, ToScannerIndex(_contextRowIndex), out var row) == 0)
				SafeClipboard(() => Clipboard.SetText(NativeMethods.FormatSize(row.Size)));
		}
		else if (!string.IsNullOrEmpty(_contextPath))
		{
			uint count = NativeMethods.scanner_get_row_count(_scanHandle);
			for (uint i = 0; i < count; i++)
			{
				if (NativeMethods.scanner_get_row(_scanHandle, i, out var row) == 0)
				{
					string rowPath = NativeMethods.GetFfiString(row.FullPathPtr, row.FullPathLen);
					if (PathsEqual(rowPath, _contextPath))
					{
						SafeClipboard(() => Clipboard.SetText(NativeMethods.FormatSize(row.Size)));
						break;
					}
				}
			}
		}
	}

	/// <summary>
	/// Puts paths on the clipboard as a file drop list so a paste in Explorer copies them.
	/// </summary>
	private void OnContextCopyToClipboard(object? sender, EventArgs e)
	{
		if (_scanHandle == IntPtr.Zero) return;
		EnsurePathsLoaded();

		var paths = new StringCollection();
		// Several selected rows are read one by one, applying stored renames; rows that fail to
		// read or give an empty path are skipped. Otherwise the single context path is used, whose
		// rename was already applied at menu opening.
		if (!_contextTargetsBreadcrumb && _listView.SelectedIndices.Count > 1)
		{
			foreach (int idx in _listView.SelectedIndices)
			{
				if (NativeMethods.scanner_get_row(_scanHandle, ToScannerIndex(idx), out var row) == 0)
				{
					string p = StripNtPrefix(NativeMethods.GetFfiString(row.FullPathPtr, row.FullPathLen)).TrimEnd('\\');
					if (_renamedNames.TryGetValue(row.MftIndex, out var renamedName))
					{
						string? parentDir = System.IO.Path.GetDirectoryName(p);
						if (parentDir != null)
							p = System.IO.Path.Combine(parentDir, renamedName);
					}
					if (!string.IsNullOrEmpty(p)) paths.Add(p);
				}
			}
		}
		else
		{
			string p = _contextPath;
			if (!string.IsNullOrEmpty(p))
			{
				p = StripNtPrefix(p).TrimEnd('\\');
				paths.Add(p);
			}
		}

		if (paths.Count > 0)
		{
			// The status reports a busy clipboard, the one file's name, or the item count.
			_statusLabel.Text = !SafeClipboard(() => Clipboard.SetFileDropList(paths))
				? "The clipboard is in use by another program — nothing was copied"
				: paths.Count == 1
				? $"Copied to clipboard: {System.IO.Path.GetFileName(paths[0])}"
				: $"Copied {paths.Count} items to clipboard";
		}
	}

	/// <summary>
	/// Collects paths exactly as the copy handler does, but marks the data as a move.
	/// </summary>
	private void OnContextCutToClipboard(object? sender, EventArgs e)
	{
		if (_scanHandle == IntPtr.Zero) return;
		EnsurePathsLoaded();

		var validPaths = new List<string>();
		if (!_contextTargetsBreadcrumb && _listView.SelectedIndices.Count > 1)
		{
			foreach (int idx in _listView.SelectedIndices)
			{
				if (NativeMethods.scanner_get_row(_scanHandle, ToScannerIndex(idx), out var row) == 0)
				{
					string p = StripNtPrefix(NativeMethods.GetFfiString(row.FullPathPtr, row.FullPathLen)).TrimEnd('\\');
					if (_renamedNames.TryGetValue(row.MftIndex, out var renamedName))
					{
						string? parentDir = System.IO.Path.GetDirectoryName(p);
						if (parentDir != null)
							p = System.IO.Path.Combine(parentDir, renamedName);
					}
					if (!string.IsNullOrEmpty(p)) validPaths.Add(p);
				}
			}
		}
		else
		{
			string p = _contextPath;
			if (!string.IsNullOrEmpty(p))
			{
				p = StripNtPrefix(p).TrimEnd('\\');
				validPaths.Add(p);
			}
		}

		if (validPaths.Count == 0) return;

		var pathsCollection = new StringCollection();
		foreach (var p in validPaths)
			pathsCollection.Add(p);

		var data = new DataObject();
		data.SetFileDropList(pathsCollection);

		// "Preferred DropEffect" holds a little-endian 32-bit value; 2 is the shell's move effect,
		// so a paste in Explorer moves the files instead of copying them.
		var moveEffect = new System.IO.MemoryStream(new byte[] { 0x02, 0, 0, 0 });
		data.SetData("Preferred DropEffect", moveEffect);

		// Passing true keeps the data on the clipboard after this application exits.
		_statusLabel.Text = !SafeClipboard(() => Clipboard.SetDataObject(data, true))
			? "The clipboard is in use by another program — nothing was cut"
			: validPaths.Count == 1
			? $"Cut to clipboard: {System.IO.Path.GetFileName(validPaths[0])} — paste in Explorer to move"
			: $"Cut {validPaths.Count} items to clipboard — paste in Explorer to move";
	}

	/// <summary>
	/// Only works for a list row (the index is not negative); it navigates using the row's
	/// MftIndex.
	/// </summary>
	private void OnContextLocateInTree(object? sender, EventArgs e)
	{
		if (_scanHandle == IntPtr.Zero || _contextRowIndex < 0) return;
		if (NativeMethods.scanner_get_row(_scanHandle, ToScannerIndex(_contextRowIndex), out var row) != 0) return;

		NavigateToFolder(row.MftIndex);
	}

	/// <summary>
	/// A single selection opens the shell properties dialog for _contextPath and shows the error
	/// code if that fails. Several selections get a summary dialog built here.
	/// </summary>
	private void OnContextProperties(object? sender, EventArgs e)
	{
		if (_scanHandle == IntPtr.Zero || _listView.SelectedIndices.Count == 0) return;

		if (_listView.SelectedIndices.Count == 1)
		{
			if (string.IsNullOrEmpty(_contextPath)) return;
			string cleanPath = StripNtPrefix(_contextPath).TrimEnd('\\');
			if (!ShellProperties.Show(Handle, cleanPath))
				_statusLabel.Text = $"Properties failed for: {cleanPath} (error {ShellProperties.LastError})";
			return;
		}
		int fileCount = 0, folderCount = 0;
		ulong totalSize = 0;
		var names = new List<string>();
		// Only rows read successfully are counted and summed; at most 20 names are listed, e.g. 25
		// readable rows give 20 names and "... and 5 more".
		foreach (int idx in _listView.SelectedIndices)
		{
			if (NativeMethods.scanner_get_row(_scanHandle, ToScannerIndex(idx), out var row) == 0)
			{
				if (row.IsDirectory != 0) folderCount++;
				else fileCount++;
				totalSize += row.Size;
				if (names.Count < 20)
				{
					string name = _renamedNames.TryGetValue(row.MftIndex, out var rn) ? rn
						: NativeMethods.GetFfiString(row.NamePtr, row.NameLen);
					names.Add(name);
				}
			}
		}
		int totalItems = fileCount + folderCount;
		var sb = new System.Text.StringBuilder();
		if (fileCount > 0)
			sb.Append($"{NativeMethods.FormatNumber((ulong)fileCount)} {(fileCount == 1 ? "file" : "files")}");
		if (fileCount > 0 && folderCount > 0) sb.Append(", ");
		if (folderCount > 0)
			sb.Append($"{NativeMethods.FormatNumber((ulong)folderCount)} {(folderCount == 1 ? "folder" : "folders")}");
		sb.AppendLine();
		sb.AppendLine($"Total size: {NativeMethods.FormatSize(totalSize)}");
		sb.AppendLine();
		foreach (var n in names) sb.AppendLine(n);
		if (totalItems > 20) sb.AppendLine($"... and {NativeMethods.FormatNumber((ulong)(totalItems - 20))} more");

		// The using declarations dispose the font and the form, with its child controls, once the
		// modal dialog returns.
		using var textFont = new Font("Segoe UI", 9f);
		using var form = new Form
		{
			Text = "Properties — " + NativeMethods.FormatNumber((ulong)totalItems) + " items",
			FormBorderStyle = FormBorderStyle.FixedDialog,
			StartPosition = FormStartPosition.CenterParent,
			MaximizeBox = false,
			MinimizeBox = false,
			ClientSize = new Size(400, 340),
			KeyPreview = true
		};
		var textBox = new TextBox
		{
			Text = sb.ToString(),
			Multiline = true,
			ReadOnly = true,
			ScrollBars = ScrollBars.Vertical,
			Location = new Point(12, 12),
			Size = new Size(376, 280),
			Font = textFont,
			BorderStyle = BorderStyle.None,
			BackColor = form.BackColor
		};
		var okBtn = new Button
		{
			Text = "OK",
			Width = 80,
			Height = 28,
			DialogResult = DialogResult.OK,
			Location = new Point(form.ClientSize.Width - 92, form.ClientSize.Height - 40)
		};
		form.Controls.AddRange(new Control[] { textBox, okBtn });
		form.AcceptButton = okBtn;
		// OK is both accept and cancel button, so Enter and Escape close the dialog.
		form.CancelButton = okBtn;
		form.ShowDialog(this);
	}

	/// <summary>
	/// Shows a modal warning with Yes and No and returns true only for Yes; No is the default for
	/// Enter, Escape and initial focus.
	/// </summary>
	private bool ConfirmYesNo(string title, string message)
	{
		using var warningImage = System.Drawing.SystemIcons.Warning.ToBitmap();
		using var form = new Form
		{
			Text = title,
			FormBorderStyle = FormBorderStyle.FixedDialog,
			StartPosition = FormStartPosition.CenterParent,
			MaximizeBox = false,
			MinimizeBox = false,
			KeyPreview = true,
		};

		var iconBox = new PictureBox
		{
			Image = warningImage,
			SizeMode = PictureBoxSizeMode.AutoSize,
			Location = new System.Drawing.Point(16, 16)
		};

		var label = new Label
		{
			Text = message,
			AutoSize = true,
			MaximumSize = new System.Drawing.Size(400, 600),
			Location = new System.Drawing.Point(56, 16)
		};

		form.Controls.AddRange(new Control[] { iconBox, label });

		// Size comes from the label wrapped at 400 pixels: a label 300 wide and 40 high gives
		// labelHeight 56, width 376 and height 126, raised to the 130 minimum; width is capped at
		// 500 and height kept between 130 and 500.
		int labelHeight = Math.Max(label.PreferredHeight + 16, 50);
		int formWidth = Math.Max(label.PreferredWidth + 76, 320);
		if (formWidth > 500) formWidth = 500;
		int totalHeight = labelHeight + 70;
		if (totalHeight < 130) totalHeight = 130;
		if (totalHeight > 500) totalHeight = 500;

		form.ClientSize = new System.Drawing.Size(formWidth, totalHeight);

		// A label taller than 450 pixels would not fit the capped height, so it is replaced by a
		// read-only scrolling TextBox in the same place.
		if (label.PreferredHeight > 450)
		{
			form.Controls.Remove(label);
			label.Dispose();
			var textBox = new TextBox
			{
				Text = message,
				Multiline = true,
				ReadOnly = true,
				ScrollBars = ScrollBars.Vertical,
				Location = new System.Drawing.Point(56, 16),
				Size = new System.Drawing.Size(formWidth - 76, totalHeight - 80),
				BorderStyle = BorderStyle.None,
				BackColor = form.BackColor
			};
			form.Controls.Add(textBox);
		}

		var yesButton = new Button
		{
			Text = "Yes",
			Width = 80,
			Height = 28,
			DialogResult = DialogResult.Yes,
			TabIndex = 1,
		};
		var noButton = new Button
		{
			Text = "&No",
			Width = 80,
			Height = 28,
			DialogResult = DialogResult.No,
			TabIndex = 0
		};

		// Buttons are placed from the final client size, so they stay bottom-right whatever size
		// the message produced.
		yesButton.Location = new System.Drawing.Point(form.ClientSize.Width - 180, form.ClientSize.Height - 40);
		noButton.Location = new System.Drawing.Point(form.ClientSize.Width - 90, form.ClientSize.Height - 40);

		form.Controls.AddRange(new Control[] { yesButton, noButton });
		form.AcceptButton = noButton;
		form.CancelButton = noButton;
		// Focusing No on Load makes it the active default; Yes needs a click or Tab, since its
		// TabIndex comes after No.
		form.Load += (s, ev) => { noButton.Focus(); noButton.NotifyDefault(true); };

		return form.ShowDialog(this) == DialogResult.Yes;
	}

	/// <summary>
	/// Starts in-place editing for exactly one selected row, and not while an edit box is already
	/// open. The path, with any stored rename applied, the row and the directory flag are saved for
	/// CommitRename.
	/// </summary>
	private void RenameSelected()
	{
		if (_scanHandle == IntPtr.Zero) return;
		if (_listView.SelectedIndices.Count != 1) return;
		if (_renameBox != null) return;

		EnsurePathsLoaded();
		int row = _listView.SelectedIndices[0];
		if (NativeMethods.scanner_get_row(_scanHandle, ToScannerIndex(row), out var ffiRow) != 0) return;

		string fullPath = StripNtPrefix(NativeMethods.GetFfiString(ffiRow.FullPathPtr, ffiRow.FullPathLen)).TrimEnd('\\');
		if (_renamedNames.TryGetValue(ffiRow.MftIndex, out var renamedName))
		{
			string? parentDir = System.IO.Path.GetDirectoryName(fullPath);
			if (parentDir != null)
				fullPath = System.IO.Path.Combine(parentDir, renamedName);
		}
		string oldName = System.IO.Path.GetFileName(fullPath);
		if (string.IsNullOrEmpty(oldName)) return;

		_renameRowIndex = row;
		_renameOldPath = fullPath;
		_renameIsDir = ffiRow.IsDirectory != 0;

		var itemRect = _listView.GetItemRect(row, ItemBoundsPortion.Entire);
		int nameColWidth = _listView.Columns[ColName].Width;
		// The box is placed past the row's indentation: 4 pixels plus 18 per depth level, then 18
		// for the icon and 20 more, e.g. depth 2 gives nameLeft 78, and a 200-pixel column leaves
		// 118 pixels of text width, never below 60.
		int iconLeft = 4 + DisplayDepth(ffiRow.Depth) * 18;
		int nameLeft = iconLeft + 18 + 20;
		int textWidth = nameColWidth - nameLeft - 4;
		if (textWidth < 60) textWidth = 60;

		_renameBox = new TextBox
		{
			Text = oldName,
			Font = Font,
			BorderStyle = BorderStyle.FixedSingle,
			Location = new Point(itemRect.X + nameLeft, itemRect.Y),
			Size = new Size(textWidth, itemRect.Height),
		};

		// For files only the stem is preselected, e.g. "report.txt" selects "report"; a name whose
		// extension is the whole name, such as ".gitignore", is fully selected.
		if (ffiRow.IsDirectory == 0)
		{
			string ext = System.IO.Path.GetExtension(oldName);
			if (ext.Length > 0 && ext.Length < oldName.Length)
				_renameBox.Select(0, oldName.Length - ext.Length);
			else
				_renameBox.SelectAll();
		}
		else
		{
			_renameBox.SelectAll();
		}

		_renameBox.KeyDown += (_, ev) =>
		{
			if (ev.KeyCode == Keys.Enter)
			{
				ev.SuppressKeyPress = true;
				CommitRename();
			}
			else if (ev.KeyCode == Keys.Escape)
			{
				ev.SuppressKeyPress = true;
				CancelRename();
			}
		};
		// LostFocus commits through BeginInvoke so it runs after the focus change has finished;
		// the null check skips it when Enter or Escape already closed the box.
		_renameBox.LostFocus += (_, _) => { BeginInvoke(new Action(() => { if (_renameBox != null) CommitRename(); })); };

		_listView.Controls.Add(_renameBox);
		_renameBox.Focus();
	}

	/// <summary>
	/// Ends an edit and, if the name changed, moves the item on disk and records the new name.
	/// </summary>
	private void CommitRename()
	{
		if (_renameBox == null) return;
		string newName = _renameBox.Text.Trim();
		string oldName = System.IO.Path.GetFileName(_renameOldPath);

		var box = _renameBox;
		// _renameBox is cleared before the box is removed and disposed, so a LostFocus raised by
		// that removal finds null and does not commit twice.
		_renameBox = null;
		_listView.Controls.Remove(box);
		box.Dispose();
		_listView.Focus();

		// An empty or unchanged name ends the edit without touching the disk.
		if (string.IsNullOrEmpty(newName) || newName == oldName) { _renameRowIndex = -1; return; }

		string? parentDir = System.IO.Path.GetDirectoryName(_renameOldPath);
		if (parentDir == null) { _renameRowIndex = -1; return; }
		string newPath = System.IO.Path.Combine(parentDir, newName);

		try
		{
			if (_renameIsDir)
				System.IO.Directory.Move(_renameOldPath, newPath);
			else
				System.IO.File.Move(_renameOldPath, newPath);

			uint scanIdx = ToScannerIndex(_renameRowIndex);
			byte[] newNameBytes = System.Text.Encoding.UTF8.GetBytes(newName);
			// EntryPointNotFoundException means the native library lacks this export; the rename
			// is still kept through _renamedNames.
			try { NativeMethods.scanner_rename_entry(_scanHandle, scanIdx, newNameBytes, (uint)newNameBytes.Length); }
			catch (EntryPointNotFoundException) { }
			// The new name is stored under the row's MftIndex, which the other handlers read when
			// they rebuild paths.
			if (NativeMethods.scanner_get_row(_scanHandle, scanIdx, out var ffiRow) == 0)
				_renamedNames[ffiRow.MftIndex] = newName;

			_statusLabel.Text = $"Renamed: {oldName} → {newName}";
			_listView.Invalidate();
		}
		catch (Exception ex)
		{
			// On failure nothing is recorded and the list keeps its old name; _renameRowIndex is
			// reset on every path out of the method.
			MessageBox.Show($"Rename failed:\n{ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
		_renameRowIndex = -1;
	}

	/// <summary>
	/// Removes the edit box in the same order as CommitRename, leaving the disk and _renamedNames
	/// untouched.
	/// </summary>
	private void CancelRename()
	{
		if (_renameBox == null) return;
		var box = _renameBox;
		_renameBox = null;
		_renameRowIndex = -1;
		_listView.Controls.Remove(box);
		box.Dispose();
		_listView.Focus();
	}
}
