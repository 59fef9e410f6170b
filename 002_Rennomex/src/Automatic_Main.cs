using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Spreads pokes over frames in round robin so at most maxPokesPerFrame automatons update per
/// frame.
/// </summary>
public class Automatic_Main : MonoBehaviour
{
    public class AutomatonWrapper
    {
        public Automatic_Animation a;
        public Class_info b;

        public void Poke()
        {
            if (a != null)
                a.Poke();

            if (b != null)
                b.Poke(true);
        }

        public AutomatonWrapper(Automatic_Animation a)
        {
            this.a = a;
        }
        public AutomatonWrapper(Class_info b)
        {
            this.b = b;
        }
    }

    public int maxPokesPerFrame = 10;

    public List<AutomatonWrapper> automatons = new List<AutomatonWrapper>();

    int pokesLeft;
    int current;

    public static Automatic_Main instance;

    void Awake()
    {
        if (instance != null)
            Debug.Log("There should be only one Automatic_Main");

        instance = this;
    }

    public void Register(Automatic_Animation a)
    {
        automatons.Add(new AutomatonWrapper(a));
    }
    public void Register(Class_info a)
    {
        automatons.Add(new AutomatonWrapper(a));
    }

    void Update()
    {
        pokesLeft = maxPokesPerFrame;
        while (pokesLeft > 0)
        {
            // Reaching the end resets to the start and ends this frame early, so a frame can poke
            // fewer than the limit.
            if (current >= automatons.Count)
            {
                current = 0;
                return;
            }

            automatons[current].Poke();
            pokesLeft--;
            current++;
        }
    }
}
