using System;
using System.Collections;
using System.Drawing;

namespace PellaLor.Enterprise.Administration.Graph
{
    /// <summary>
    /// A collection class containing multiple <see cref="ArrowItem" /> objects that define
    /// the arrow(s) to be displayed in a <see cref="GraphPane" />.
    /// </summary>
    public class ArrowList : System.Collections.CollectionBase, ICloneable
    {
        public ArrowList() : base()
        {
        }

        /// <summary>
        /// The Copy Constructor
        /// </summary>
        /// <param name="rhs">The ArrowList object from which to copy</param>
        public ArrowList(ArrowList rhs)
        {
            // Each item is rebuilt through the ArrowItem copy constructor, so the new list never
            // holds the same objects as rhs.
            foreach (ArrowItem arrow in rhs)
            {
                Add(new ArrowItem(arrow));
            }
        }

        /// <summary>
        /// Implement the ICloneable interface by creating a copy of this list
        /// </summary>
        /// <returns>A copy of this object</returns>
        public System.Object Clone()
        {
            // Produces the same item-by-item copy as the copy constructor.
            return new ArrowList(this);
        }
        /// <summary>
        /// Indexer to access the specified <see cref="ArrowItem" /> object by
        /// its ordinal position in the List.
        /// </summary>
        /// <param name="index">The ordinal position (zero-based) of the
        /// <see cref="ArrowItem" /> object to be accessed.</param>
        /// <value>An <see cref="ArrowItem" /> object reference</value>
        /// <seealso cref="Add" />
        public ArrowItem this[int index]
        {
            get
            {
                return (ArrowItem)List[index];
            }

            set
            {
                List[index] = value;
            }
        }
        /// <summary>
        /// Add an <see cref="ArrowItem" /> object to the collection.
        /// </summary>
        /// <param name="item">The <see cref="ArrowItem" /> object reference to be added.</param>
        /// <seealso cref="ArrowItem" />
        /// <seealso cref="this[int]" />
        public void Add(ArrowItem item)
        {
            // Adding through List runs the CollectionBase insert hooks.
            List.Add(item);
        }
        /// <summary>
        /// Remove an <see cref="ArrowItem" /> object from the list at the
        /// specified index
        /// </summary>
        /// <param name="index">The ordinal position (zero-based) of the
        /// <see cref="ArrowItem" /> object to be removed.</param>
        public void Remove(int index)
        {
            // Removes by position, not by reference. An index outside 0..Count-1 throws
            // ArgumentOutOfRangeException.
            List.RemoveAt(index);
        }

        /// <summary>
        /// Render all the arrows in this collection to the specified <see cref="Graphics" /> device.
        /// </summary>
        /// <param name="g">
        /// A graphics device object to be drawn into.	This is normally e.Graphics from the
        /// PaintEventArgs argument to the Paint() method.
        /// </param>
        public void Draw(Graphics g, GraphPane pane, double scaleFactor)
        {
            // Arrows are drawn in list order, so a later arrow paints over any earlier one it
            // overlaps.
            foreach (ArrowItem arrow in this)
            {
                arrow.Draw(g, pane, scaleFactor);
            }
        }
    }
}
