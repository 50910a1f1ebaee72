/*
 * Keeps a set of brushes plus weak references to the visuals that use them. Whenever the brushes
 * change, it pushes them again to each still-alive parent that is an Image. Weak references let
 * those visuals be collected while still registered, and dead entries stay in the list and are
 * skipped.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Controls;
using System.Windows.Media;

namespace RelativeBrushes
{
    public class BrushCollection : ObservableCollection<Brush>
    {
        public WeakReference Parent;

        private List<WeakReference> _parents;

        private List<WeakReference> Parents
        {
            get
            {
                if (_parents == null)
                {
                    _parents = new List<WeakReference>();
                }
                return _parents;
            }
        }

        public void AddParent(Visual visual)
        {
            if (visual == null)
            {
                return;
            }
            Parents.Add(new WeakReference(visual));
        }

        public void RemoveParent(Visual visual)
        {
            if (visual == null)
            {
                return;
            }
            // Only the first matching entry is removed, so a visual added twice needs two calls.
            int index = Parents.FindIndex(wr => wr.Target == visual);
            if (index >= 0)
            {
                Parents.RemoveAt(index);
            }
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // The base call raises CollectionChanged before the parents are updated.
            base.OnCollectionChanged(e);
            foreach (WeakReference parent in Parents)
            {
                if (parent.IsAlive)
                {
                    Image image = parent.Target as Image;
                    if (image != null)
                    {
                        ImageSource source = image.Source;
                        // Passes the image, its current Source and this collection to
                        // Props.SetBrushesToClonedImageSource.
                        Props.SetBrushesToClonedImageSource(image, source, this);
                    }
                }
            }
        }
    }
}
