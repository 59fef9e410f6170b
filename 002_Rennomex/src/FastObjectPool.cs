/*
 * Generic pool that keeps idle items in a list and runs caller-supplied callbacks when items are
 * created, taken, returned or wiped. An empty pool creates a new item on demand rather than
 * failing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class FastObjectPool<T> {
    List<T> pool;
    FastPoolDelegate returnToPoolMethod;
    FastPoolDelegate takeFromPoolMethod;
    FastPoolDelegate wipePoolElementMethod;
    Func<T> createNewMethod;
    public delegate void FastPoolDelegate(T t);

    /// <summary>
    /// Each created item passes through the return callback before being stored; zero or negative
    /// amounts do nothing.
    /// </summary>
    public void PrewarmPool(int amount) {
        for (int i = 0; i < amount; i++) {
            PutBackToPool(createNewMethod());
        }
    }

    #region Constructors
    public FastObjectPool(Func<T> createNewMethod, FastPoolDelegate takeFromPoolMethod, FastPoolDelegate returnToPoolMethod) {
        this.createNewMethod = createNewMethod;
        this.returnToPoolMethod = returnToPoolMethod;
        this.takeFromPoolMethod = takeFromPoolMethod;
        this.pool = new List<T>();
    }

    public FastObjectPool(Func<T> createNewMethod, FastPoolDelegate takeFromPoolMethod, FastPoolDelegate returnToPoolMethod, FastPoolDelegate wipePoolElementMethod) {
        this.createNewMethod = createNewMethod;
        this.returnToPoolMethod = returnToPoolMethod;
        this.takeFromPoolMethod = takeFromPoolMethod;
        this.wipePoolElementMethod = wipePoolElementMethod;
        this.pool = new List<T>();
    }
    #endregion

    public T TakeFromPool() {
        if (pool.Count == 0) {
            T t = createNewMethod();
            takeFromPoolMethod(t);
            return t;
        } else {
            // Takes the oldest idle item, so items are reused in the order they were returned.
            T t = pool[0];
            pool.RemoveAt(0);
            takeFromPoolMethod(t);
            return t;
        }
    }

    public void PutBackToPool(T t) {
        // Has no duplicate check, so returning the same item twice stores it twice.
        returnToPoolMethod(t);
        pool.Add(t);
    }

    public void WipePool() {
        // The wipe callback is null when the three-argument constructor was used; items currently
        // taken out are never touched.
        if(wipePoolElementMethod != null) {
            foreach(T t in pool) {
                wipePoolElementMethod(t);
            }
        }

        pool.Clear();
    }
}
