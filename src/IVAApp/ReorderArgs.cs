/*
 * Event data carrying an old and a new index for a reorder, both set at construction and
 * read-only.
 */
using System;

namespace IVAApp
{
    public class ReorderArgs:EventArgs 
    {
        public readonly int OldIndex;
        public readonly int NewIndex;

        public ReorderArgs(int oldIndex, int newIndex) : base()
        {
            this.OldIndex = oldIndex;
            this.NewIndex = newIndex;
        }
    }
}
