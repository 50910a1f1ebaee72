/*
 * Adapts the Syncfusion tree grid used by the legal binder window. GridSelectionControllerExt maps
 * Ctrl+Alt+arrow keys, Ctrl+X/C/V and Insert onto the LegalBinderWindowViewModel commands, and
 * runs each one only when its CanExecute allows it. Keys it does not map go to the base
 * controller. GridRowDragDropControllerExt replaces the base drag-over step: it filters dropped
 * files, calls the base controller's non-public members by reflection to raise the drag-over event
 * and show the popup, and hides that popup over the Filename column.
 */
using GongSolutions.Wpf.DragDrop;
using Newtonsoft.Json;
using PDFPlusPlus.ViewModels;
using Syncfusion.UI.Xaml.TreeGrid;
using Syncfusion.UI.Xaml.TreeGrid.Helpers;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;

// http://help.syncfusion.com/wpf/treegrid/drag-and-drop
namespace PDFPlusPlus.Dialogs
{
	public class GridSelectionControllerExt : TreeGridRowSelectionController
	{
		public GridSelectionControllerExt(SfTreeGrid treeGrid) : base(treeGrid)
		{
		}

		/// <summary>
		/// Only three key groups are intercepted. Any other key, or a mapped key with a different
		/// set of modifiers, falls through to the base row-selection behaviour.
		/// </summary>
		protected override void ProcessKeyDown(KeyEventArgs args)
		{
			// Modifiers are compared for equality, so the combination must be exactly Ctrl+Alt.
			// Ctrl+Alt+Shift+Up does not match and goes to the base controller.
			if (args.KeyboardDevice.Modifiers == (ModifierKeys.Alt | ModifierKeys.Control)
				&& (args.Key == Key.Up || args.Key == Key.Down || args.Key == Key.Right || args.Key == Key.Left))
			{
				var viewModel = TreeGrid.DataContext as LegalBinderWindowViewModel;
				if (viewModel != null)
				{
					// The key is marked handled as soon as the view model is found, even when the
					// command cannot execute. With no view model as DataContext, nothing is marked
					// and nothing runs.
					args.Handled = true;

					switch (args.Key)
					{
						case Key.Up:
							// Each command receives the grid itself as its parameter, so the view
							// model works out the affected rows from the grid.
							if (viewModel.MoveUp.CanExecute(TreeGrid))
							{
								viewModel.MoveUp.Execute(TreeGrid);
								args.Handled = true;
							}
							break;
						case Key.Down:
							if (viewModel.MoveDown.CanExecute(TreeGrid))
							{
								viewModel.MoveDown.Execute(TreeGrid);
								args.Handled = true;
							}
							break;
						case Key.Right:
							if (viewModel.Indent.CanExecute(TreeGrid))
							{
								viewModel.Indent.Execute(TreeGrid);
								args.Handled = true;
							}
							break;
						case Key.Left:
							if (viewModel.Outdent.CanExecute(TreeGrid))
							{
								viewModel.Outdent.Execute(TreeGrid);
								args.Handled = true;
							}
							break;
					}
				}
			}
			else if (args.KeyboardDevice.Modifiers == ModifierKeys.Control
				&& (args.Key == Key.X || args.Key == Key.C || args.Key == Key.V))
			{
				var viewModel = TreeGrid.DataContext as LegalBinderWindowViewModel;
				if (viewModel != null)
				{
					args.Handled = true;
					switch (args.Key)
					{
						case Key.C:
							if (viewModel.Copy.CanExecute(TreeGrid))
							{
								viewModel.Copy.Execute(TreeGrid);
								args.Handled = true;
							}
							break;
						case Key.V:
							if (viewModel.Paste.CanExecute(TreeGrid))
							{
								viewModel.Paste.Execute(TreeGrid);
								args.Handled = true;
							}
							break;
						case Key.X:
							if (viewModel.Cut.CanExecute(TreeGrid))
							{
								viewModel.Cut.Execute(TreeGrid);
								args.Handled = true;
							}
							break;
					}
				}
			}
			else if (args.Key == Key.Insert)
			{
				// Insert is always consumed, even when no view model is found or AddDocument
				// cannot execute, so the base controller never sees it.
				var viewModel = TreeGrid.DataContext as LegalBinderWindowViewModel;
				if (viewModel != null && viewModel.AddDocument.CanExecute(TreeGrid))
				{
					viewModel.AddDocument.Execute(TreeGrid);
					args.Handled = true;
				}
				args.Handled = true;
			}
			else
				base.ProcessKeyDown(args);
		}
	}

	public class GridRowDragDropControllerExt : TreeGridRowDragDropController
	{
		/// <summary>
		/// Internal row drags carry their nodes under the "Nodes" data format. External drags such
		/// as file drops lack that format, and this returns null for them.
		/// </summary>
		ObservableCollection<TreeNode> GetNodes(DragEventArgs dragEventArgs)
		{
			if (dragEventArgs.Data.GetDataPresent("Nodes"))
				return dragEventArgs.Data.GetData("Nodes") as ObservableCollection<TreeNode>;
			return null;
		}
		/// <summary>
		/// Closes both the drop indicators and the drag popup. The window's drop handlers call this
		/// before they change the tree.
		/// </summary>
		internal void CloseIndicatorAndPopUp()
		{
			CloseDragIndicators();
			CloseDraggablePopUp();
		}
		protected override void ProcessOnDragOver(DragEventArgs args, Syncfusion.UI.Xaml.ScrollAxis.RowColumnIndex rowColumnIndex)
		{
			// Clears the base class's autoExpandNode at the start of each drag-over pass.
			autoExpandNode = null;
			ObservableCollection<TreeNode> nodeCollection = this.GetNodes(args);

			var dropPosition = GetDropPosition(args, rowColumnIndex);
			bool ShowDragUI = true;

			// Stops and hides all drag UI when the pointer is not over a cell, or when the drag
			// carries no data at all.
			if ((nodeCollection == null && args.Data == null) || rowColumnIndex.IsEmpty)
			{
				ShowDragUI = false;
				CloseDragIndicators();
				CloseDraggablePopUp();
				return;
			}
			if (args.Data.GetDataPresent(DataFormats.FileDrop))
			{
				// Allow only directories, PDF or ZIP files to be dragged
				string[] datas = (string[])args.Data.GetData(DataFormats.FileDrop);
				foreach (string fileName in datas)
				{
					// Any single path that is not a directory, a .pdf or a .zip rejects the whole
					// drag. For example, dragging a.pdf together with b.docx gives
					// DragDropEffects.None.
					if (!Directory.Exists(fileName) && Path.GetExtension(fileName).ToLower() != ".pdf" && Path.GetExtension(fileName).ToLower() != ".zip")
					{
						args.Effects = DragDropEffects.None;
						ShowDragUI = false;
						this.CloseDragIndicators();
						this.CloseDraggablePopUp();
						return;
					}
				}
				args.Effects = DragDropEffects.Copy;
			}

			// The base controller keeps RaiseTreeGridDragOver non-public, so it is reached by name
			// through reflection. The event arguments it returns let the DragOver subscribers
			// cancel the pass or hide the drag UI.
			var method = this.GetType().BaseType.GetMethod("RaiseTreeGridDragOver", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
			var dragOverEventArgs = (TreeGridRowDragOverEventArgs)method.Invoke(this, new object[] { args, rowColumnIndex, dropPosition });

			if (dragOverEventArgs != null)
			{
				if (dragOverEventArgs.Handled)
				{
					return;
				}
				ShowDragUI = dragOverEventArgs.ShowDragUI;
			}

			if (dropPosition == DropPosition.None || dropPosition == DropPosition.Default)
			{
				this.CloseDragIndicators();
			}

			// Resolves the scroll column index under the pointer to an entry in Columns, so the
			// column's MappingName can be checked.
			var selectedColumn = this.TreeGrid.Columns[TreeGridIndexResolver.ResolveToGridVisibleColumnIndex(TreeGrid, rowColumnIndex.ColumnIndex)];

			if (selectedColumn.MappingName == "Filename")
			{
				ShowDragUI = false;
				// The popup is kept in the base class's private dragpopup field. Here it is closed
				// directly, because setting ShowDragUI only stops it from being reopened.
				var popUp = (Popup)this.GetType().BaseType.GetField("dragpopup", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(this);
				popUp.IsOpen = false;
			}

			if (ShowDragUI)
			{
				method = this.GetType().BaseType.GetMethod("ShowDragDropPopup", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
				method.Invoke(this, new object[] { dropPosition, nodeCollection, args });
			}

			ShowDragIndicators(dropPosition, rowColumnIndex, args);
			// Turns on vertical auto-scroll when the pointer is on the last visible body row, or
			// on any row other than the first data row that has a drop position.
			if ((rowColumnIndex.RowIndex == TreeGridHelper.GetTreePanel(TreeGrid).ScrollRows.LastBodyVisibleLineIndex || (rowColumnIndex.RowIndex != TreeGridSelectionHelper.GetFirstDataRowIndex(TreeGrid) && dropPosition != DropPosition.None)))
			{
				TreeGrid.AutoScroller.AutoScrolling = Syncfusion.UI.Xaml.Grid.AutoScrollOrientation.Vertical;
			}
			// Passes the pointer position to the auto-scroller through its non-public
			// MouseMovePosition property, so auto-scroll follows the drag.
			var propInfo = TreeGrid.AutoScroller.GetType().GetProperty("MouseMovePosition", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
			propInfo.SetValue(TreeGrid.AutoScroller, args.GetPosition(TreeGridHelper.GetTreePanel(TreeGrid)));
			args.Handled = true;
		}
	}

}
