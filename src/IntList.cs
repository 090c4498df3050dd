/*
 * An append-only growable list of integers. Capacity starts at 16 and doubles whenever Add finds
 * the array full, copying the existing items across. Add returns the index given to the new value,
 * and ToArray returns a copy trimmed to Count.
 */
using System;

namespace App
{
    internal class IntList
    {
        private int[] items;

        private int count;

        public int Count
        {
            get { return this.count; }
        }

        public int this[int index]
        {
            get { return this.items[index]; }
        }

        public IntList()
        {
            this.items = new int[16];
        }

        public int Add(int value)
        {
            if (this.count == this.items.Length)
            {
                int[] larger = new int[this.count * 2];
                Array.Copy(this.items, 0, larger, 0, this.count);
                this.items = larger;
            }
            this.items[this.count] = value;
            return this.count++;
        }

        public int[] ToArray()
        {
            int[] result = new int[this.count];
            Array.Copy(this.items, 0, result, 0, this.count);
            return result;
        }
    }
}
