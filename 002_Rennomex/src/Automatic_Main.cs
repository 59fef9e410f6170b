/*
 * Spreads periodic updates over frames. Door animators and class info panels register once, and
 * each frame pokes at most maxPokesPerFrame of them in registration order, continuing from where
 * the previous frame stopped.
 */
using System.Collections.Generic;
using UnityEngine;

public class Automatic_Main : MonoBehaviour
{
    /// <summary>
    /// Wraps either kind of automaton so both can share one list; a class panel's Poke always
    /// refreshes its text.
    /// </summary>
    public class AutomatonWrapper
    {
        public Automatic_Animation automaticAnimation;
        public Class_info classInfo;

        public void Poke()
        {
            if (automaticAnimation != null)
                automaticAnimation.Poke();

            if (classInfo != null)
                classInfo.Poke(true);
        }

        public AutomatonWrapper(Automatic_Animation automaticAnimation)
        {
            this.automaticAnimation = automaticAnimation;
        }
        public AutomatonWrapper(Class_info classInfo)
        {
            this.classInfo = classInfo;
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

    public void Register(Automatic_Animation automaticAnimation)
    {
        automatons.Add(new AutomatonWrapper(automaticAnimation));
    }
    public void Register(Class_info classInfo)
    {
        automatons.Add(new AutomatonWrapper(classInfo));
    }

    void Update()
    {
        pokesLeft = maxPokesPerFrame;
        while (pokesLeft > 0)
        {
            // Reaching the end resets the cursor and ends this frame early. For example, with 25
            // automatons and 10 per frame, the frames poke 0–9, 10–19 and 20–24, then start again
            // at 0. An empty list only resets the cursor.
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
