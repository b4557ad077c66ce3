/*
 * The list of tracked windows that WindowManager keeps (and that the process picker fills for
 * itself), kept in Z-order by each window's EdgeOffset: 1 is the frontmost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WindowManagement;

namespace BriroTix.DataUnits
{
    public class Windows
    {
        private readonly List<ManagedWindow> items = new List<ManagedWindow>();

        /// <summary>A copy, safe to walk while the list changes.</summary>
        public List<ManagedWindow> GetItems()
        {
            lock (items)
                return new List<ManagedWindow>(items);
        }

        /// <summary>The list itself.</summary>
        public List<ManagedWindow> GetList() => items;

        public ManagedWindow Find(IntPtr handle)
        {
            lock (items)
                return items.FirstOrDefault(item => item.Handle() == handle);
        }

        public bool Contains(IntPtr handle) => Find(handle) != null;

        /// <summary>With sort, the list is put back in Z-order at once.</summary>
        public void Add(ManagedWindow item, bool sort)
        {
            lock (items)
                items.Add(item);
            if (sort)
                Refresh();
        }

        public void Remove(ManagedWindow item)
        {
            lock (items)
                items.Remove(item);
        }

        public void Clear()
        {
            lock (items)
                items.Clear();
        }

        /// <summary>Puts the list in Z-order, frontmost first.</summary>
        public void Refresh()
        {
            lock (items)
                items.Sort((a, b) => a.EdgeOffset().CompareTo(b.EdgeOffset()));
        }
    }
}
