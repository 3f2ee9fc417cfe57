// The editor's part for the project's two editor tools, which the editor's menu would start and
// nothing in the game does: the Markdown docs of a namespace, and the bundled content rebuilt from
// the content host. As in the editor, Application.dataPath is the project's assets folder (here
// src/), whose StreamingAssets and Common/Resources the rebuild writes.
using System;
using System.IO;
using CMS;
using Rennelor.DocUtils;
using UnityEngine;

public static class EditorMenu
{
    public const string Usage = "usage: Host --editor docs NAMESPACE FOLDER | Host --editor content CONTENT_URL ASSETS_FOLDER";

    /// <summary>
    /// "docs NAMESPACE FOLDER": the docs of the game's classes in that namespace, into
    /// FOLDER/NAMESPACE.md. "content CONTENT_URL ASSETS_FOLDER": the bundled content, its version and
    /// the prelocalised strings, rebuilt from the content host at that URL (ending in /content).
    /// </summary>
    public static int Run(params string[] args)
    {
        if (args.Length == 3 && args[0] == "docs")
        {
            string file = Path.Combine(Directory.CreateDirectory(args[2]).FullName, args[1] + ".md");
            MarkdownGenerator.CreateMarkdown(new DocSettings { nameSpace = args[1], fileName = file });
            Console.WriteLine("Wrote " + file);
            return 0;
        }
        if (args.Length == 3 && args[0] == "content")
        {
            EngineHost.DataPath = Path.GetFullPath(args[2]).TrimEnd('/', '\\');
            EngineHost.StreamingAssetsPath = Path.Combine(EngineHost.DataPath, "StreamingAssets");
            CMSLoadingUtils.UpdateBundledCms(args[1]);
            return 0;
        }
        Console.Error.WriteLine(Usage);
        return 2;
    }
}
