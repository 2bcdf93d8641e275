/*
 * Keeps items in ascending CompareTo order: the requested index is ignored and each item goes
 * before the first larger element, or at the end, with one linear scan per insert. An equal
 * element makes the insert throw, so duplicates never enter.
 */
using System;
using System.Collections.ObjectModel;

namespace IVAApp
{
    public class SortedObservableCollection<T> : ObservableCollection<T> where T : IComparable
    {
        protected override void InsertItem(int index, T item)
        {
            for (var i = 0; i < Count; i++)
            {
                var comparee = this[i];
                var compare = comparee.CompareTo(item);

                // Inserting 5 into 2, 7, 9 skips 2, then meets 7 and inserts at index 1.
                switch (Math.Sign(compare))
                {
                    case -1:
                        //comparee < item
                        continue;
                    case 0:
                        //comparee == item
                        throw new InvalidOperationException("Cannot insert duplicated items");
                    case 1:
                        //comparee > item
                        base.InsertItem(i, item);
                        return;
                }
            }

            //place at end
            base.InsertItem(Count, item);
        }
    }
}
