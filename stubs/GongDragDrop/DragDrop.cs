// Stand-in for gong-wpf-dragdrop (GongSolutions.Wpf.DragDrop), which no package registry serves:
// the attached properties that make an ItemsControl a drag source and a drop target handled by a
// view model, and the default handler, which moves a dragged item to the insert index of the
// target list. No adorners are drawn.
using System;
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("urn:gong-wpf-dragdrop", "GongSolutions.Wpf.DragDrop")]

namespace GongSolutions.Wpf.DragDrop
{
    public interface IDropInfo
    {
        object Data { get; }
        Type DropTargetAdorner { get; set; }
        DragDropEffects Effects { get; set; }
        int InsertIndex { get; }
        IEnumerable TargetCollection { get; }
    }

    public interface IDropHintInfo
    {
    }

    public interface IDropTarget
    {
        void DragEnter(IDropInfo dropInfo);
        void DragOver(IDropInfo dropInfo);
        void DragLeave(IDropInfo dropInfo);
        void Drop(IDropInfo dropInfo);
        void DropHint(IDropHintInfo dropHintInfo);
    }

    public static class DropTargetAdorners
    {
        private class InsertAdorner
        {
        }

        public static Type Insert { get; } = typeof(InsertAdorner);
    }

    internal class DropInfo : IDropInfo
    {
        public object Data { get; set; }
        public Type DropTargetAdorner { get; set; }
        public DragDropEffects Effects { get; set; }
        public int InsertIndex { get; set; }
        public IEnumerable TargetCollection { get; set; }
    }

    /// <summary>
    /// Moves an item dragged within its list to the insert index.
    /// </summary>
    public class DefaultDropHandler : IDropTarget
    {
        public void DragEnter(IDropInfo dropInfo)
        {
        }

        public void DragOver(IDropInfo dropInfo)
        {
            // Here only an item already in the target list can be dropped, and only as a move; the
            // library's default handler also accepts items dragged from another list and can copy
            // them.
            dropInfo.Effects = dropInfo.TargetCollection is IList list && list.Contains(dropInfo.Data) ? DragDropEffects.Move : DragDropEffects.None;
        }

        public void DragLeave(IDropInfo dropInfo)
        {
        }

        public void Drop(IDropInfo dropInfo)
        {
            if (!(dropInfo.TargetCollection is IList list) || !list.Contains(dropInfo.Data))
            {
                return;
            }
            int from = list.IndexOf(dropInfo.Data);
            int to = Math.Min(dropInfo.InsertIndex > from ? dropInfo.InsertIndex - 1 : dropInfo.InsertIndex, list.Count - 1);
            list.RemoveAt(from);
            list.Insert(to, dropInfo.Data);
        }

        public void DropHint(IDropHintInfo dropHintInfo)
        {
        }
    }

    public static class DragDrop
    {
        private const string ItemFormat = "GongSolutions.Wpf.DragDrop.Item";
        private static Point dragStart;
        private static object draggedItem;

        public static IDropTarget DefaultDropHandler { get; } = new DefaultDropHandler();

        public static readonly DependencyProperty IsDragSourceProperty = DependencyProperty.RegisterAttached(
            "IsDragSource", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDragSourceChanged));

        public static readonly DependencyProperty IsDropTargetProperty = DependencyProperty.RegisterAttached(
            "IsDropTarget", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDropTargetChanged));

        public static readonly DependencyProperty DropHandlerProperty = DependencyProperty.RegisterAttached(
            "DropHandler", typeof(IDropTarget), typeof(DragDrop));

        public static bool GetIsDragSource(UIElement element) => (bool)element.GetValue(IsDragSourceProperty);
        public static void SetIsDragSource(UIElement element, bool value) => element.SetValue(IsDragSourceProperty, value);
        public static bool GetIsDropTarget(UIElement element) => (bool)element.GetValue(IsDropTargetProperty);
        public static void SetIsDropTarget(UIElement element, bool value) => element.SetValue(IsDropTargetProperty, value);
        public static IDropTarget GetDropHandler(UIElement element) => (IDropTarget)element.GetValue(DropHandlerProperty);
        public static void SetDropHandler(UIElement element, IDropTarget value) => element.SetValue(DropHandlerProperty, value);

        private static void OnIsDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // This stub wires only ItemsControls and leaves the handlers attached when the
            // property is set back to false; the library wires any UIElement and unhooks its
            // handlers on false.
            if (d is ItemsControl control && (bool)e.NewValue)
            {
                control.PreviewMouseLeftButtonDown += (s, args) =>
                {
                    dragStart = args.GetPosition(control);
                    draggedItem = ItemAt(control, args.OriginalSource as DependencyObject);
                };
                control.PreviewMouseMove += (s, args) =>
                {
                    Vector moved = args.GetPosition(control) - dragStart;
                    if (args.LeftButton == MouseButtonState.Pressed && draggedItem != null
                        && (Math.Abs(moved.X) > SystemParameters.MinimumHorizontalDragDistance || Math.Abs(moved.Y) > SystemParameters.MinimumVerticalDragDistance))
                    {
                        object item = draggedItem;
                        draggedItem = null;
                        System.Windows.DragDrop.DoDragDrop(control, new DataObject(ItemFormat, item), DragDropEffects.Move);
                    }
                };
            }
        }

        private static void OnIsDropTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ItemsControl control && (bool)e.NewValue)
            {
                control.AllowDrop = true;
                control.DragEnter += (s, args) => Handle(control, args, (h, i) => h.DragEnter(i));
                control.DragOver += (s, args) => Handle(control, args, (h, i) => h.DragOver(i));
                control.DragLeave += (s, args) => Handle(control, args, (h, i) => h.DragLeave(i));
                control.Drop += (s, args) => Handle(control, args, (h, i) => h.Drop(i));
            }
        }

        private static object ItemAt(ItemsControl control, DependencyObject element)
        {
            DependencyObject container = element == null ? null : ItemsControl.ContainerFromElement(control, element);
            return container == null ? null : control.ItemContainerGenerator.ItemFromContainer(container);
        }

        private static void Handle(ItemsControl control, DragEventArgs args, Action<IDropTarget, IDropInfo> call)
        {
            // A data grid's new-row placeholder is not a row to insert after.
            int rows = control.Items.Cast<object>().Count(item => item != CollectionView.NewItemPlaceholder);
            var info = new DropInfo
            {
                Data = args.Data.GetDataPresent(ItemFormat) ? args.Data.GetData(ItemFormat) : args.Data,
                TargetCollection = control.ItemsSource ?? control.Items,
                InsertIndex = rows
            };
            if (ItemsControl.ContainerFromElement(control, args.OriginalSource as DependencyObject) is FrameworkElement container)
            {
                int index = control.ItemContainerGenerator.IndexFromContainer(container);
                info.InsertIndex = Math.Min(args.GetPosition(container).Y > container.ActualHeight / 2 ? index + 1 : index, rows);
            }
            call(GetDropHandler(control) ?? DefaultDropHandler, info);
            args.Effects = info.Effects;
            args.Handled = true;
        }
    }
}
