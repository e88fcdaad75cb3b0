/*
 * Takes a keyword and an optional page number, logs the keyword, then runs it through every listed
 * source in turn. Each source's adapter is created by reflection from its assembly, namespace and
 * class name, and is then called in a fixed order. Search comes first, because the page and record
 * counts printed next come from it. GetDetail comes next: it fills in the first book's remaining
 * fields and returns its chapters. GetDownloadUrl comes last and turns the first chapter's DownUrl
 * into a link.
 */
using System;
using System.Collections.Generic;
using CYDERA.Framework.Ting;

// A caller of the library: lists the sources, logs the keyword, searches every source, and reads
// the first book's detail and first chapter link of each.
if (args.Length == 0)
{
    Console.WriteLine("usage: example KEYWORD [PAGE]");
    return;
}
string keyword = args[0];
// int.Parse throws on a page argument that is not a number.
int page = args.Length > 1 ? int.Parse(args[1]) : 1;
const string ip = "127.0.0.1";

new SearchKey { Keyword = keyword, IP = ip }.Add();
// List gives null when no row matches, so the empty list keeps the loop from failing.
foreach (SoundSource source in new SoundSource().List() ?? new List<SoundSource>())
{
    // The handle from CreateInstance is unwrapped, and the cast throws for a class that does not
    // implement IResourceSite.
    IResourceSite site = (IResourceSite)Activator.CreateInstance(source.assemblyName, source.nameSpace + "." + source.className).Unwrap();
    List<AudioBooks> books = site.Search(keyword, page);
    Console.WriteLine($"== {source.DisplayName}: page {page}, PageCount {site.PageCount}, RecordCount {site.RecordCount}");
    foreach (AudioBooks book in books)
    {
        Console.WriteLine($"   {book.Title} | {book.Author} | {book.Announcer}");
    }
    // With no results, books[0] would throw, so the detail step is skipped.
    if (books.Count == 0)
    {
        continue;
    }
    AudioBooks first = books[0];
    first.Add(source.ID, 1, ip);
    List<Sound> chapters = site.GetDetail(first);
    Console.WriteLine($"   detail: {first.Title} | {first.Author} | {first.Announcer} | {first.Other} | {first.CoverUrl} | {first.Summary}");
    foreach (Sound chapter in chapters)
    {
        Console.WriteLine($"   chapter {chapter.ID}: {chapter.Title} ({chapter.DownUrl})");
    }
    if (chapters.Count > 0)
    {
        Console.WriteLine($"   link of chapter {chapters[0].ID}: {site.GetDownloadUrl(chapters[0].DownUrl)}");
    }
}
