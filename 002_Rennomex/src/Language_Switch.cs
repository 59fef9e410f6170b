using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Responsible for switching languages after
/// a certain time has passed.
/// </summary>
public class Language_Switch : MonoBehaviour
{
    // Singleton instance
    public static Language_Switch instance;

    // Available Languages
    public enum LanguageEnum { Eesti, English }
    
    // How long one Language should be displayed
    public float inbetweenSwitchTime = 30.0f;

    [Header("Settings")]
    public LanguageEnum current;
    /// <summary>
    /// Starts at zero, so the first Update switches the language immediately.
    /// </summary>
    private float       timeLeft;

    // Subscribers (Language_Elements)
    private List<Language_Switcher> subs = new List<Language_Switcher>();

    void Awake()
    {
        // The last Awake wins, so there should be one Language_Switch in the scene.
        instance = this;
    }

    void Update()
    {
        timeLeft -= Time.deltaTime;

        if (timeLeft <= 0)
            NextLanguage();
    }

    /// <summary>
    /// Used to add a new Language_Switcher to this singleton's instance's subscribers.
    /// </summary>
    /// <param name="s">New subscriber that is most probably a Language_Element</param>
    public static void RegisterSwitcher(Language_Switcher s)
    {
        // Subscribers are never removed, so a destroyed element would still be poked.
        instance.subs.Add(s);
    }

    
    /// <summary>
    /// Go to the next language in the current singleton instance.
    /// Language_Swithers (such as Language_Element) will be alerted.
    /// </summary>
    public static void NextLanguage()
    {
        instance.timeLeft = instance.inbetweenSwitchTime;

        // Numbers go from 0 to 1.
        instance.current = (LanguageEnum)(int)Mathf.Repeat((int)instance.current + 1, 2);

        // Go through all subscribers
        foreach (Language_Switcher sw in instance.subs)
        {
            sw.Poke(false);
        }
    }


    /// <summary>
    /// Responsible for capturing the Language_Switch events
    /// Currently only subscriber is Language_Element
    /// </summary>
    public abstract class Language_Switcher : MonoBehaviour
    {
        /// <summary>
        /// Change the UI according to this script's implementation.
        /// </summary>
        /// <param name="instant">Should the language change be instant?</param>
        public abstract void Poke(bool instant = false);

        /// <summary>
        /// Register with Language_Switch.
        /// </summary>
        public virtual void Start()
        {
            // Language_Element hides this Start with its own, which also registers, so it is not
            // added twice.
            RegisterSwitcher(this);
        }
    }
}
