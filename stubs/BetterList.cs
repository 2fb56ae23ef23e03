// Stand-in for NGUI's BetterList<T>: Add, Remove, Contains and foreach. As in NGUI, foreach
// walks the buffer by index, so items added while it runs are reached too.
using System;
using System.Collections.Generic;

public class BetterList<T>
{
    public T[] buffer = new T[8];
    public int size = 0;

    public IEnumerator<T> GetEnumerator()
    {
        for (int i = 0; i < size; ++i)
            yield return buffer[i];
    }

    public void Add(T item)
    {
        if (size == buffer.Length)
            Array.Resize(ref buffer, size * 2);
        buffer[size++] = item;
    }

    public bool Remove(T item)
    {
        int index = Array.IndexOf(buffer, item, 0, size);
        if (index < 0)
            return false;
        --size;
        Array.Copy(buffer, index + 1, buffer, index, size - index);
        buffer[size] = default(T);
        return true;
    }

    public bool Contains(T item)
    {
        return Array.IndexOf(buffer, item, 0, size) >= 0;
    }
}
