/*
 * Holds a readme asset's icon, title and ordered sections, each with heading, body text, link
 * label and URL.
 */
using UnityEngine;

public class Readme : ScriptableObject {
    public Texture2D icon;
    public string title;
    public Section[] sections;
    public bool loadedLayout;
    
    
    [System.Serializable]
    public class Section {
        public string heading, text, linkText, url;
    }
}
