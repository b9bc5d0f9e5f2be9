using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace NorroNix.Engine.Cos;

/// <summary>
/// Form-repair appender. Finishes the AcroForm linkage of a merged document: a widget whose /Parent does not
/// list it among its /Kids is relinked to a copy of its source parent, or detached, and root fields that
/// AcroForm/Fields does not reach are added to it, renamed where their name is already taken.
/// </summary>
internal static class FormRepair {
    public sealed record Import(int FirstPage, int Count, Func<byte[]> SourceBytes);

    const int MaxDepth = 32;

    /// <summary>
    /// Returns the bytes unchanged when nothing needs repair, when they are unreadable or when they are
    /// encrypted.
    /// </summary>
    public static byte[] Fix(byte[] pdf, IReadOnlyList<Import>? imports = null) {
        try {
            var cos = CosDocument.Load(pdf);
            // The engine does not decrypt, so an encrypted document is left as it is.
            return cos.IsEncrypted ? pdf : new Repair(cos, imports ?? []).Run(pdf) ?? pdf;
        } catch (Exception e) when (IsDamage(e)) {
            // An update must never be how this gets worse.
            return pdf;
        }
    }

    static bool IsDamage(Exception e) => e is CosException or FormatException or OverflowException
        or ArgumentException or IndexOutOfRangeException or InvalidCastException or KeyNotFoundException;

    private sealed class Repair(CosDocument cos, IReadOnlyList<Import> imports) {
        int _next = cos.Size;
        IReadOnlyList<Import> imports = imports;
        // Every object this repair emits: rewritten widgets and fields, and copies of source objects.
        readonly Dictionary<int, (int Gen, CosObject Value)> _changed = [];
        // A copied form-tree parent's children as currently changed.
        readonly Dictionary<int, List<CosRef>> _kids = [];
        readonly Dictionary<(int Import, int Num), CosRef> _copied = [];
        readonly HashSet<(int Import, int Num)> _copying = [];
        readonly Dictionary<int, CosDocument?> _sources = [];

        public byte[]? Run(byte[] pdf) {
            if (cos.Trailer["Root"] is not CosRef rootRef) return null;
            // The page count is capped at 100000, so a page tree that loops or is huge cannot make
            // the walk run without end.
            var pages = cos.PageRefs(PdfDocument.MaxPages).ToList();
            for (var p = 0; p < pages.Count; p++) {
                // An import's range runs from FirstPage up to but not including FirstPage + Count;
                // a page outside every range gets a default tuple whose Import is null, and its
                // widgets are detached rather than relinked.
                var import = imports.Select((i, n) => (Import: i, Index: n))
                    .FirstOrDefault(x => p >= x.Import.FirstPage && p < x.Import.FirstPage + x.Import.Count);
                foreach (var widgetRef in Widgets(pages[p])) {
                    if (Get(widgetRef) is not CosDict widget || widget["Parent"] is not CosRef) continue;
                    if (!LinkIsReal(widgetRef, widget)) Relink(widgetRef, widget, import.Import is null ? null : import.Index);
                }
            }
            // Kids arrays are written only after every page has been seen, because later widgets
            // and ancestors keep adding to a copied parent's list.
            foreach (var (num, kids) in _kids)
                ((CosDict)_changed[num].Value)["Kids"] = new CosArray(kids);

            // Root fields the AcroForm/Fields array does not reach are added to it.
            var catalog = cos.Catalog;
            var acro = Dict(catalog["AcroForm"]);
            var fields = acro is null ? null : Get(acro["Fields"]) as CosArray;
            var inFields = new HashSet<int>(fields?.Items.OfType<CosRef>().Select(r => r.Number) ?? []);
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var f in fields?.Items ?? (IReadOnlyList<CosObject>)[]) {
                var name = Name(Dict(f));
                if (name is not null) names.Add(name);
            }
            var missing = new List<CosRef>();
            var pulled = new HashSet<int>();
            foreach (var pageRef in pages)
            foreach (var widgetRef in Widgets(pageRef)) {
                if (Dict(widgetRef) is not { } widget) continue;
                var root = RootField(widgetRef, widget);
                // pulled.Add keeps a root reached by several widgets from being added twice.
                if (root is null || inFields.Contains(root.Number) || !pulled.Add(root.Number)) continue;
                missing.Add(root);
            }
            if (missing.Count > 0) {
                // A field named like one already listed is renamed, so a lookup by name finds one field.
                foreach (var r in missing) {
                    if (Get(r) is not CosDict f) continue;
                    var name = Name(f);
                    if (name is null || names.Add(name)) continue;
                    var suffix = 2;
                    string renamed;
                    // With "Name" and "Name (2)" both taken, this tries "Name (2)", then settles
                    // on "Name (3)".
                    do renamed = $"{name} ({suffix++})"; while (!names.Add(renamed));
                    var copy = f.ShallowCopy();
                    copy["T"] = CosString.Text(renamed);
                    _changed[r.Number] = (r.Generation, copy);
                }
                // With no existing Fields array this is empty, and merged holds only the missing
                // roots.
                var listed = fields?.Items ?? [];
                var merged = new CosArray([.. listed, .. missing]);
                var newAcro = acro?.ShallowCopy() ?? new CosDict();
                // An indirect /Fields array is replaced as its own object; otherwise the array goes inline.
                if (acro?["Fields"] is CosRef fieldsRef && fields is not null) _changed[fieldsRef.Number] = (fieldsRef.Generation, merged);
                else newAcro["Fields"] = merged;
                // A fresh or bare AcroForm gets a default appearance and the two fonts it names,
                // so the added fields can be drawn.
                if (newAcro["DA"] is null) newAcro["DA"] = CosString.Text("/Helv 0 Tf 0 g");
                if (newAcro["DR"] is null) newAcro["DR"] = new CosDict {
                    ["Font"] = new CosDict {
                        ["Helv"] = new CosDict { ["Type"] = new CosName("Font"), ["Subtype"] = new CosName("Type1"),
                            ["BaseFont"] = new CosName("Helvetica"), ["Encoding"] = new CosName("WinAnsiEncoding") },
                        ["ZaDb"] = new CosDict { ["Type"] = new CosName("Font"), ["Subtype"] = new CosName("Type1"),
                            ["BaseFont"] = new CosName("ZapfDingbats") },
                    },
                };
                // The existing AcroForm object is rewritten in place only when it is indirect; an
                // inline or absent one goes into a new object, and the catalog is rewritten to
                // point at it.
                if (catalog["AcroForm"] is CosRef acroRef && acro is not null) _changed[acroRef.Number] = (acroRef.Generation, newAcro);
                else {
                    var newNum = _next++;
                    _changed[newNum] = (0, newAcro);
                    var newCatalog = catalog.ShallowCopy();
                    newCatalog["AcroForm"] = new CosRef(newNum, 0);
                    _changed[rootRef.Number] = (rootRef.Generation, newCatalog);
                }
            }

            // Nothing changed means no update is appended, and Fix returns the input bytes.
            if (_changed.Count == 0) return null;
            var edits = new SortedDictionary<int, (int, byte[])>();
            foreach (var (num, (gen, value)) in _changed) edits[num] = (gen, CosUpdate.Text(CosWriter.Write(value)));
            return CosUpdate.Append(pdf, cos, edits, _next).Bytes;
        }

        IEnumerable<CosRef> Widgets(CosRef pageRef) {
            if (Get(Dict(pageRef)?["Annots"]) is not CosArray annots) return [];
            return annots.Items.OfType<CosRef>().Where(a => Dict(a) is { } ad && cos.Resolve(ad["Subtype"]) is CosName n && n.Value == "Widget");
        }

        void Relink(CosRef widgetRef, CosDict widget, int? import) {
            var relinked = widget.ShallowCopy();
            // A widget whose parent does not list it is detached unless a source parent can be
            // copied for it below.
            relinked["Parent"] = null;
            // Where the widget came from an import, its parent is copied from the source document.
            if (import is { } importIndex && widget["Parent"] is CosRef wr)
                if (Source(importIndex) is { } src && src.GetObject(wr.Number) is CosDict pd && pd.Contains("Kids"))
                    if (CopyParent(src, importIndex, wr.Number, 0) is { } fresh) {
                        relinked["Parent"] = fresh;
                        _kids[fresh.Number].Add(widgetRef);
                    }
            _changed[widgetRef.Number] = (widgetRef.Generation, relinked);
        }

        /// <summary>
        /// One copy per source object and import. Only self-contained values (no stream, no nested reference)
        /// are carried into the copy; ancestors that hold /Kids are copied as well.
        /// </summary>
        CosRef? CopyParent(CosDocument source, int import, int num, int depth) {
            // A cached copy is returned before the depth check, so several widgets under one
            // source parent share one copy; one still on the current ancestor chain is a Parent
            // cycle and gives none.
            if (_copied.TryGetValue((import, num), out var existing)) return _copying.Contains((import, num)) ? null : existing;
            // _copying holds the objects on the current ancestor chain; meeting one again is a
            // Parent cycle and ends the climb.
            if (depth > MaxDepth || source.GetObject(num) is not CosDict parent || !_copying.Add((import, num))) return null;
            // The number is taken and cached before the body is built, so a recursive call on the
            // same object finds it (and stops there) instead of copying again.
            var copied = new CosRef(_next++, 0);
            _copied[(import, num)] = copied;
            _kids[copied.Number] = [];
            var body = new CosDict();
            foreach (var (key, value) in parent.Entries) {
                // Tree links are dropped here and rebuilt from the copied objects, so no link
                // points back into the source document's numbering.
                if (key is "Kids" or "Parent" or "P") continue;
                if (Inline(source, value) is { } inline) body[key] = inline;
            }
            if (parent["Parent"] is CosRef up && source.GetObject(up.Number) is CosDict grand && grand.Contains("Kids"))
                if (CopyParent(source, import, up.Number, depth + 1) is { } gp) {
                    body["Parent"] = gp;
                    _kids[gp.Number].Add(copied);
                }
            // The body is stored after the ancestors, yet under the number reserved earlier, so
            // children already point at it.
            _changed[copied.Number] = (0, body);
            _copying.Remove((import, num));
            return copied;
        }

        /// Cached per import. A source that cannot be reread, is encrypted, or fails to parse is null, not an
        /// exception.
        CosDocument? Source(int import) {
            if (_sources.TryGetValue(import, out var cached)) return cached;
            CosDocument? doc = null;
            try {
                // Bytes that cannot be read or parsed are cached as null, so a broken source is
                // tried only once per import.
                if (imports[import].SourceBytes() is { } bytes) {
                    doc = CosDocument.Load(bytes);
                    if (doc.IsEncrypted) doc = null;
                }
            } catch (Exception e) when (IsDamage(e)) { doc = null; }
            _sources[import] = doc;
            return doc;
        }

        /// Walks a widget's parent links up to its root field. A field whose parent link is not real is
        /// detached and becomes the root.
        CosRef? RootField(CosRef widgetRef, CosDict widget) {
            // Against a Parent cycle the walk is bounded and says no.
            var path = new HashSet<int> { widgetRef.Number };
            var childRef = widgetRef;
            var child = widget;
            for (var steps = 0; steps < MaxDepth; steps++) {
                // The walk stops at a node with no Parent; it is the root only when it carries /T
                // or /FT, so a widget with no field data yields none.
                if (child["Parent"] is not CosRef link) return IsField(child) ? childRef : null;
                // path.Add failing means the Parent chain loops back; that link is treated as not
                // real and the node is cut off there.
                if (path.Add(link.Number) && LinkIsReal(childRef, child) && Dict(link) is { } up) {
                    childRef = link;
                    child = up;
                    continue;
                }
                // Get confirms the node is a dictionary in the current table before it is
                // rewritten detached.
                if (!IsField(child) || Get(childRef) is not CosDict) return null;
                var detached = child.ShallowCopy();
                detached["Parent"] = null;
                _changed[childRef.Number] = (childRef.Generation, detached);
                return childRef;
            }
            // A chain longer than MaxDepth gives no root, so its field is not added to Fields.
            return null;
        }

        bool LinkIsReal(CosRef childRef, CosDict child) {
            if (child["Parent"] is CosRef pr && Dict(pr) is { } parent && Get(parent["Kids"]) is CosArray kids)
                return kids.Items.OfType<CosRef>().Any(k => k.Number == childRef.Number);
            return false;
        }

        /// Every read goes through the repair's own table first, so a later widget sees an earlier one's
        /// changed parent.
        CosObject? Get(CosObject? obj) => obj is CosRef r && _changed.TryGetValue(r.Number, out var ch) ? ch.Value : cos.Resolve(obj);
        /// <summary>
        /// An object this repair replaced with a non-dictionary resolves to null, never to the
        /// stale original.
        /// </summary>
        CosDict? Dict(CosObject? obj) => Get(obj) is CosDict d ? d
            : obj is CosRef r && _changed.ContainsKey(r.Number) ? null : cos.ResolveDict(obj);

        static bool IsField(CosDict node) => node.Contains("T") || node.Contains("FT");
        string? Name(CosDict? field) => (Get(field?["T"]) as CosString)?.AsText();

        static CosObject? Inline(CosDocument source, CosObject? value) {
            var resolved = value is CosRef r ? source.Resolve(r) : value;
            // A value that holds a reference or a stream is dropped, because its target would not
            // exist in the merged document.
            if (resolved is null or CosStream || HasRef(resolved)) return null;
            return resolved;
        }

        /// <summary>
        /// Nesting past depth 16 is reported as holding a reference, so a deep value is dropped
        /// rather than copied.
        /// </summary>
        static bool HasRef(CosObject? obj, int depth = 0) => depth > 16 || obj switch {
            CosRef or CosStream => true,
            CosArray a => a.Items.Any(i => HasRef(i, depth + 1)),
            CosDict d => d.Entries.Any(e => HasRef(e.Value, depth + 1)),
            _ => false,
        };
    }
}
