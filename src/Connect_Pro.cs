/*
 * Defines plain record types for catalog items and playlists, and saves an item tree to a binary
 * index file and loads it back. Write walks each root item depth first and serializes every item
 * with its child count into an in-memory block. Whenever that block reaches the size limit, it is
 * gzip-compressed, encrypted with DPAPI for the current user and appended with a length prefix.
 * Read reverses this block by block and rebuilds the nesting from the stored child counts. It
 * rejects files whose structure, root count or length does not match.
 */
using System;
using System.IO;
using System.Web;
using System.Text;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.IO.Compression;
using System.Net.Sockets;
using System.Drawing.Imaging;
using System.Resources;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Linq;

public class Item
{
    public string Name;
    public string Group;
    public string Kind;
    public string Link;
    public string Series;
    public string Art;
    public string Logo;
    public string Description;
    public string Season;
    public string StreamId;
    public string GuideId;
    public string GuideUrl;
    public bool Adult;
    public bool SeasonCard;
    /// <summary>
    /// Children of this item; the index keeps null (stored as -1) apart from an empty list (stored
    /// as 0).
    /// </summary>
    public List<Item> LocalEpisodes;
    public override string ToString() { return Name; }
}

public class Playlist
{
    public string Label;
    public string Type;
    public string Url;
    public string User;
    public string Pass;
    public string Id;
    public string Revision;
    public string EndDate;
    public string SubscriptionName;
    public bool Protected;
    public override string ToString() { return Label; }
}

static class CatalogIndex
{
    const int Magic = 0x43504935;
    /// <summary>
    /// The size check runs only after a whole item is written, so a block may exceed this limit by
    /// one item, and no item is ever split across two blocks.
    /// </summary>
    const int BlockLimit = 128 * 1024;

    // Any writer failure leaves the previous complete index untouched.
    public static void Write(string path, List<Item> items)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Unique temporary name beside the target, so the finished file can take the old one's
        // place.
        string temp = path + "." + Guid.NewGuid().ToString("N");
        try
        {
            using (BinaryWriter output = new BinaryWriter(File.Create(temp)))
            using (MemoryStream block = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(block, Encoding.UTF8, true))
            {
                output.Write(Magic); output.Write(items.Count);
                // An empty block writes nothing, so no zero length, which Read takes as the end
                // marker, can appear before the real terminator.
                Action flush = () => { if (block.Length == 0) return;
                    byte[] packed; using (MemoryStream ms = new MemoryStream()) { using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress, true)) { block.Position = 0; block.CopyTo(gz); }
                        packed = ProtectedData.Protect(ms.ToArray(), null, DataProtectionScope.CurrentUser); }
                    output.Write(packed.Length); output.Write(packed); block.SetLength(0); block.Position = 0; };
                foreach (Item root in items)
                {
                    // Children are pushed in reverse so they pop in list order, and each item is
                    // followed directly by all its descendants.
                    var stack = new Stack<Item>(); stack.Push(root);
                    while (stack.Count > 0)
                    {
                        Item item = stack.Pop();
                        WriteItem(w, item);
                        if (block.Length >= BlockLimit) flush();
                        if (item.LocalEpisodes != null)
                            for (int i = item.LocalEpisodes.Count - 1; i >= 0; i--) stack.Push(item.LocalEpisodes[i]);
                    }
                }
                flush(); output.Write(0);
            }
            // After Replace or Move the temporary file is gone, and deleting a missing file raises
            // no error, so the finally clause only removes leftovers from a failed write.
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }
        finally { File.Delete(temp); }
    }

    static void WriteItem(BinaryWriter w, Item i)
    {
        foreach (var s in new[] { i.Name, i.Group, i.Kind, i.Link, i.Series, i.Art, i.Logo,
            i.Description, i.Season, i.StreamId, i.GuideId, i.GuideUrl }) { w.Write(s != null); if (s != null) w.Write(s); }
        w.Write(i.Adult); w.Write(i.SeasonCard); w.Write(i.LocalEpisodes == null ? -1 : i.LocalEpisodes.Count);
    }
    /// <summary>
    /// Mirrors WriteItem: a presence flag, then the string only when the flag is true.
    /// </summary>
    static string Field(BinaryReader r) { return r.ReadBoolean() ? r.ReadString() : null; }

    public static List<Item> Read(string path)
    {
        using (BinaryReader file = new BinaryReader(File.OpenRead(path)))
        {
            if (file.ReadInt32() != Magic) throw new InvalidDataException();
            int declared = file.ReadInt32();
            var roots = new List<Item>();
            var open = new Stack<Tuple<List<Item>, int>>();  // folders still receiving children
            int len;
            while ((len = file.ReadInt32()) != 0)
            {
                // Rejects a negative length, or one longer than the bytes left, before reading the
                // block.
                if (len < 0 || len > file.BaseStream.Length - file.BaseStream.Position) throw new InvalidDataException();
                using (GZipStream unzip = new GZipStream(new MemoryStream(
                           ProtectedData.Unprotect(file.ReadBytes(len), null, DataProtectionScope.CurrentUser)),
                           CompressionMode.Decompress))
                using (MemoryStream plain = new MemoryStream())
                {
                    unzip.CopyTo(plain); plain.Position = 0;
                    using (BinaryReader r = new BinaryReader(plain))
                    while (plain.Position < plain.Length)
                    {
                        var item = new Item { Name = Field(r), Group = Field(r), Kind = Field(r),
                            Link = Field(r), Series = Field(r), Art = Field(r), Logo = Field(r),
                            Description = Field(r), Season = Field(r), StreamId = Field(r),
                            GuideId = Field(r), GuideUrl = Field(r), Adult = r.ReadBoolean(), SeasonCard = r.ReadBoolean() };
                        // A drained folder is complete; only then may its parent receive a new child.
                        while (open.Count > 0 && open.Peek().Item1.Count == open.Peek().Item2) open.Pop();
                        (open.Count == 0 ? roots : open.Peek().Item1).Add(item);
                        int locals = r.ReadInt32(); if (locals < -1) throw new InvalidDataException();
                        // Only items expecting children stay open. For the tree A(B(D), C), the
                        // stream is A:2, B:1, D:-1, C:-1. When C arrives, B's list already holds
                        // its one child and is popped, so C becomes A's second child.
                        if (locals >= 0) { item.LocalEpisodes = new List<Item>(); if (locals > 0) open.Push(Tuple.Create(item.LocalEpisodes, locals)); }
                    }
                }
            }
            foreach (var f in open) if (f.Item1.Count != f.Item2) throw new InvalidDataException();  // truncated folder
            if (roots.Count != declared || file.BaseStream.Position != file.BaseStream.Length) throw new InvalidDataException();
            return roots;
        }
    }
}
