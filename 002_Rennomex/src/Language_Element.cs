using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows the text for the current language and fades between texts when the language changes.
/// </summary>
[RequireComponent(typeof(Text))]
public class Language_Element : Language_Switch.Language_Switcher
{
    /// <summary>
    /// Represents a legguage and a text.
    /// Used by the Language_Element to defind the text
    /// for its Language_Switcher (Text UI)
    /// </summary>
    [System.Serializable]
    public class LanguageEntry
    {
        public Language_Switch.LanguageEnum language;
        public string text;

        public LanguageEntry(Language_Switch.LanguageEnum language, string text)
        {
            this.language = language;
            this.text = text;
        }
    }

    private Text ui;
    private string nextText;
    private bool doFade;
    /// <summary>
    /// At most one entry per language is useful, because lookups return only the first match.
    /// </summary>
    public List<LanguageEntry> options = new List<LanguageEntry>();

    // Go through all entries and try to find the selected language.
    // Change text.

    void Awake()
    {
        ui = GetComponent<Text>();
    }

    void Start()
    {
        Language_Switch.RegisterSwitcher(this);
        // Sets the text straight away on start so there is no fade from the editor text.
        Poke(true);
    }

    /// <summary>
    /// Used to make the Language_Element withe the matching languages.
    /// </summary>
    /// <param name="language">The Language</param>
    /// <param name="text">The text that will be displayed</param>
    public void AddLanguage(Language_Switch.LanguageEnum language, string text)
    {
        options.Add(new LanguageEntry(language, text));
    }

    /// <summary>
    /// Add a text entry to this element.
    /// If this element has a matching language then change the text
    /// to the new one.
    /// </summary>
    /// <param name="language">The language to search for</param>
    /// <param name="text">The text that will be dislayed if it is so</param>
    public void AddOrSetLanguage(Language_Switch.LanguageEnum language, string text)
    {
        LanguageEntry data = options.Find(x => x.language == language);

        // An existing entry is changed without Poke, so the shown text updates only at the next
        // switch.
        if (data != null)
            data.text = text;
        else
        {
            AddLanguage(language, text);
            Poke(true);
        }
    }

    /// <summary>
    /// With instant false, the text is swapped when the fade-out reaches zero alpha in Update.
    /// </summary>
    public override void Poke(bool instant = false)
    {
        Language_Switch.LanguageEnum lang = Language_Switch.instance.current;
        LanguageEntry data = options.Find(x => x.language == lang);

        if (data == null)
        {
            // Shown when no entry matches the current language.
            nextText = "Lang. not found!";
        }
        else
        {
            nextText =  data.text;
        }

        if (!instant)
            doFade = true;
        else
            ui.text = nextText;
    }

    private void Update()
    {
        // Alpha moves about one unit per second, so a full fade-out or fade-in takes roughly one
        // second.
        Color NewColor(Color c, float d) => new Color(c.r, c.g, c.b, Mathf.Clamp(c.a + d, 0.0f, 1.0f));

        if (doFade)
            ui.color = NewColor(ui.color, -Time.deltaTime);
        else
            ui.color = NewColor(ui.color, +Time.deltaTime);

        // Swapping at zero alpha hides the change; clearing doFade then starts the fade back in.
        if (ui.color.a <= 0.0f)
        {
            ui.text = nextText;
            doFade = false;
        } 
    }
}
