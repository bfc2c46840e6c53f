/*
 * Queue that drops its oldest item once it holds more than Limit items; the float variant averages
 * what remains.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

public class FixedSizedQueue<T> {
    protected Queue<T> q = new Queue<T>();
    public int Limit = 5;

    public void Enqueue(T obj) {
        q.Enqueue(obj);
        // With Limit 5, the sixth Enqueue removes the first value.
        if (q.Count > Limit) {
            q.Dequeue();
        }
    }
}

public class FixedFloatQueue : FixedSizedQueue<float> {
    public float Average() {
        return q.Average();
    }
}
