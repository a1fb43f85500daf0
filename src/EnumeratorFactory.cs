using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Yields the four bytes of Seed, low byte first. It is built in state -2 and serves as its own
/// enumerator the first time GetEnumerator is called on the thread that built it; any other call
/// gets a fresh copy that starts from the beginning.
/// </summary>
internal sealed class EnumeratorFactory : IEnumerable<int>, IEnumerator<int>
{
    public EnumeratorFactory(int state)
    {
        this.state = state;
        this.threadId = Environment.CurrentManagedThreadId;
    }

    public int Seed;

    public IEnumerator<int> GetEnumerator()
    {
        if (this.state == -2 && this.threadId == Environment.CurrentManagedThreadId)
        {
            this.state = 0;
            return this;
        }
        return new EnumeratorFactory(0) { Seed = this.Seed };
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return this.GetEnumerator();
    }

    public bool MoveNext()
    {
        if (this.state < 0 || this.state >= 4)
        {
            return false;
        }
        this.current = (this.Seed >> (this.state << 3)) & 255;
        this.state++;
        return true;
    }

    public int Current
    {
        get { return this.current; }
    }

    object IEnumerator.Current
    {
        get { return this.current; }
    }

    public void Reset()
    {
        throw new NotSupportedException();
    }

    public void Dispose()
    {
        this.state = -1;
    }

    private int state;

    private int threadId;

    private int current;
}
