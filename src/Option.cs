/*
 * Holds one index entry: display text, option folder path, file-name/SHA-1 pairs and image names.
 */
using System.Collections.Generic;

class Option
{
    public string Title;
    public string Group;
    public string Description;
    public string Path;
    public List<KeyValuePair<string, string>> Files = new List<KeyValuePair<string, string>>();
    public List<string> Images = new List<string>();
}
