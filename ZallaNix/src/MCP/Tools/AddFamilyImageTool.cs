/*
 * Imports an image file into the open family document as an ImageType and, on request, makes it
 * the Type Image of chosen family types. Arguments are checked before RevitDispatcher.RunAsync is
 * called. Inside the Revit callback the Type Image parameter, the target types, any ImageType
 * already imported from the same full path, and the types not yet showing that image are all
 * worked out before a transaction opens. One transaction inside a TransactionGroup then creates or
 * reloads the image and assigns it, or rolls everything back when nothing changed.
 * PictureFingerprint decides whether a reload altered the picture, and the response reports what
 * each type holds after the write.
 */
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// add_family_image — put a picture INTO the open family document as an
    /// ImageType and, when the caller wants it, on family types as their Type
    /// Image.
    ///
    /// An image already imported from the same file is reloaded rather than
    /// imported again, and family types that already show it are left alone.
    /// When neither the picture nor any family type changes, nothing is
    /// committed. The reported outcome per family type is read back after
    /// the write.
    /// </summary>
    internal static class AddFamilyImageTool
    {
        /// <summary>
        /// The image file types this tool accepts. The check is done here so
        /// the caller gets the list of accepted extensions.
        /// </summary>
        private static readonly string[] _extensions =
            { ".bmp", ".jpg", ".jpeg", ".png", ".tif", ".tiff" };

        /// <summary>
        /// Argument errors are thrown synchronously here, before any work reaches Revit; the
        /// returned task completes with the JSON built inside the Revit callback.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null)
                throw new McpException(McpJsonRpc.InvalidParams, "request is required.");

            string filePath = args.Value<string>("filePath");
            if (string.IsNullOrWhiteSpace(filePath))
                throw new McpException(McpJsonRpc.InvalidParams, "filePath is required.");

            // A path with no extension gives "", which fails the check and shows up as '' in the
            // message.
            string extension = Path.GetExtension(filePath) ?? "";
            if (!_extensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
                throw new McpException(McpJsonRpc.InvalidParams,
                    $"'{extension}' is not an image type Revit imports. Use one of: " +
                    string.Join(", ", _extensions) + ".",
                    new JObject { ["kind"] = "UnsupportedImageType" });

            // ---- which family types get it as their Type Image -----------
            bool allTypes = args.Value<bool?>("applyToAllTypes") == true;
            // A key sent as JSON null counts as absent, both here and for familyTypes; a
            // familyTypes value that is present but not an array, such as a string, is refused
            // rather than ignored.
            bool named = args["familyType"] != null && args["familyType"].Type != JTokenType.Null;
            var typeNames = args["familyTypes"] as JArray;
            if (args["familyTypes"] != null && args["familyTypes"].Type != JTokenType.Null && typeNames == null)
                throw new McpException(McpJsonRpc.InvalidParams, "familyTypes must be an array of family type names.");
            // Counts the selectors that were given. For example, applyToAllTypes:true plus
            // familyType:"A" gives 2 and is refused. applyToAllTypes:false does not count, and
            // giving no selector at all means import only.
            if ((allTypes ? 1 : 0) + (named ? 1 : 0) + (typeNames != null ? 1 : 0) > 1)
                throw new McpException(McpJsonRpc.InvalidParams,
                    "Name the family types that get this Type Image ONE way: familyType, familyTypes or applyToAllTypes.");

            bool assign = allTypes || named || typeNames != null;
            var typeNameList = typeNames != null ? FamilyManagerCommon.TypeNamesArg(typeNames) : null;

            return RevitDispatcher.RunAsync(uiapp =>
            {
                if (!File.Exists(filePath))
                    throw new McpException(McpJsonRpc.InvalidParams, $"File not found: {filePath}",
                        new JObject { ["kind"] = "NotFound" });

                Document famDoc = FamilyManagerCommon.Resolve(uiapp, args);
                FamilyManagerCommon.RequireWritable(famDoc);
                FamilyManager fm = famDoc.FamilyManager;

                // ---- the Type Image parameter, resolved BEFORE the write -
                FamilyParameter typeImage = null;
                var targets = new List<FamilyType>();
                // The parameter and the target types are resolved before any write, so a missing
                // Type Image parameter or a bad type selection fails with nothing started.
                if (assign)
                {
                    // A lookup that throws is treated the same as a missing parameter and reported
                    // as NoTypeImageParameter.
                    try { typeImage = fm.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_IMAGE); }
                    catch { /* resolved to null below */ }
                    if (typeImage == null)
                        throw new McpException(McpErrorCodes.StateConflict,
                            $"'{famDoc.Title}' has no Type Image parameter, so the image cannot be assigned to a family type. Call again without familyType / familyTypes / applyToAllTypes to import it only.",
                            new JObject { ["kind"] = "NoTypeImageParameter" });

                    if (allTypes) targets.AddRange(FamilyManagerCommon.TypeList(famDoc));
                    else if (typeNames != null) targets.AddRange(FamilyManagerCommon.RequireDistinctTypes(famDoc, typeNameList, "familyTypes"));
                    else targets.Add(FamilyManagerCommon.TargetType(famDoc, args, "familyType"));

                    // An empty target list is refused rather than reported as a successful
                    // assignment to nothing.
                    if (targets.Count == 0)
                        throw new McpException(McpErrorCodes.StateConflict,
                            $"'{famDoc.Title}' has no family types to give a Type Image. Add one with edit_family op create_type.",
                            new JObject { ["kind"] = "NoFamilyTypes" });
                }

                // The requested path and each stored image path both go through FullPathOrSelf and
                // are compared ignoring case, so "C:\img\a.png" and "c:\IMG\.\a.PNG" find the same
                // image.
                string wanted = FullPathOrSelf(filePath);

                // An image already imported from the same file is reused.
                ImageType image = null;
                foreach (Element element in new FilteredElementCollector(famDoc).OfClass(typeof(ImageType)).ToElements())
                {
                    string sourcePath = null;
                    // An image whose Path cannot be read is skipped and never matched; the first
                    // matching image wins.
                    try { sourcePath = (element as ImageType)?.Path; } catch { }
                    if (!string.IsNullOrEmpty(sourcePath) &&
                        string.Equals(FullPathOrSelf(sourcePath), wanted, StringComparison.OrdinalIgnoreCase))
                    {
                        image = (ImageType)element;
                        break;
                    }
                }
                bool created = image == null;
                bool reloaded = false;
                string reloadFailure = null;
                // This initial value is overwritten inside the transaction before it is read.
                bool changed = true;

                // ---- the types that do not already carry THIS image -------
                List<FamilyType> assignable = targets;
                // A newly created image cannot already be on any type, so every target stays
                // assignable. For a reused image, a type whose current value cannot be read is
                // kept as needing the assignment.
                if (!created)
                {
                    ElementId imageId = image.Id;
                    assignable = targets.Where(ft =>
                    {
                        try { return ft.AsElementId(typeImage) != imageId; }
                        catch { return true; }
                    }).ToList();
                }

                JObject result;
                // The group wraps the single transaction so that Assimilate leaves one undo entry,
                // and RollBack leaves none.
                using (var write = new McpWriteScope(uiapp, 1))
                using (var group = new TransactionGroup(famDoc, "Add family image (MCP)"))
                {
                    group.Start();
                    try
                    {
                        using (var tx = new Transaction(famDoc, "Add family image (MCP)"))
                        {
                            tx.Start();
                            if (created)
                                image = ImageType.Create(famDoc,
                                    new ImageTypeOptions(wanted, false, ImageTypeSource.Import));
                            // Guards both paths: a Create that returned null and a reused image
                            // that somehow became null.
                            if (image == null)
                                throw new McpException(McpErrorCodes.ServerError,
                                    $"Revit returned no image for '{filePath}'.",
                                    new JObject { ["kind"] = "RevitReturnedNothing" });

                            // A reused image is reloaded; it counts as changed
                            // unless both fingerprints are readable and equal.
                            changed = created;
                            if (!created)
                            {
                                // The fingerprint is taken before and after Reload. An unreadable
                                // fingerprint on either side counts as a change, so the reload is
                                // never silently treated as a no-op.
                                string before = PictureFingerprint(image);
                                try
                                {
                                    // A failed Reload does not abort the call. Its message is
                                    // reported, reloaded stays false and changed stays false, so
                                    // the outcome rests only on whether any type needs the image.
                                    image.Reload();
                                    reloaded = true;
                                    string after = PictureFingerprint(image);
                                    changed = before == null || after == null || before != after;
                                }
                                catch (Exception ex) { reloadFailure = $"{ex.GetType().Name}: {ex.Message}"; }
                            }

                            // For example, a reused image with identical pixels but one target
                            // type lacking it gives changed = true, so the transaction commits
                            // just the assignment.
                            changed = changed || assignable.Count > 0;
                            if (changed)
                            {
                                if (assignable.Count > 0)
                                {
                                    // FamilyManager.Set writes to the current type, so each target
                                    // is made current in turn. The finally block puts the caller's
                                    // current type back even when a Set throws.
                                    string returnTo = FamilyManagerCommon.CurrentTypeName(famDoc);
                                    try
                                    {
                                        foreach (FamilyType ft in assignable)
                                        {
                                            fm.CurrentType = ft;
                                            fm.Set(typeImage, image.Id);
                                        }
                                    }
                                    finally { FamilyManagerCommon.RestoreCurrentType(famDoc, returnTo); }
                                }

                                famDoc.Regenerate();
                                write.Commit(tx, "Add family image (MCP)");
                            }
                            else
                                tx.RollBack();
                        }
                        // When nothing changed, rolling back both the transaction and the group
                        // leaves no empty undo entry in the family.
                        if (changed) group.Assimilate(); else group.RollBack();

                        // The result is built after the group has closed, so every value read here
                        // reflects the committed or rolled-back state.
                        result = FamilyManagerCommon.Header(famDoc);
                        result["created"] = created;
                        if (!created)
                        {
                            result["alreadyPresent"] = true;
                            result["reloaded"] = reloaded;
                            if (reloadFailure != null) result["reloadFailure"] = reloadFailure;
                            // "unchanged" can only appear for a reused image, because a created
                            // image always sets changed.
                            if (!changed) result["unchanged"] = true;
                        }
                        // When nothing changed the image was a reused one, so it still exists
                        // after the rollback and its id and name remain readable.
                        var entry = new JObject
                        {
                            ["id"] = image.Id.GetIdValue(),
                            ["name"] = image.Name
                        };
                        // Path and pixel size are optional in the response; a read that throws
                        // simply omits them.
                        try { entry["path"] = image.Path; } catch { }
                        try { entry["widthPixels"] = image.WidthInPixels; entry["heightPixels"] = image.HeightInPixels; } catch { }
                        result["image"] = entry;
                        if (assign)
                        {
                            // What the family types actually show after the write.
                            var setOn = new JArray();
                            var notSetOn = new JArray();
                            // Every target is checked, not only the assignable ones, so types that
                            // already carried the image appear in typeImageSetOn too.
                            foreach (FamilyType ft in targets)
                            {
                                ElementId now = null;
                                try { now = ft.AsElementId(typeImage); } catch { }
                                // A value that cannot be read counts as not set, so such a type
                                // lands in typeImageNotSetOn.
                                if (now != null && now == image.Id) setOn.Add(FamilyManagerCommon.NameOf(ft));
                                else notSetOn.Add(FamilyManagerCommon.NameOf(ft));
                            }
                            result["typeImageSetOn"] = setOn;
                            if (notSetOn.Count > 0) result["typeImageNotSetOn"] = notSetOn;
                        }
                        result["note"] = "The image is in the open family only: manage_families op load_into_project takes it to a project, and op close save:true writes it to the .rfa. Assign it to an image parameter (Type Image, or a family parameter of type Image) with edit_family op set_parameter, by this id or name.";

                        write.AttachWarnings(result);
                    }
                    catch (McpException) { try { group.RollBack(); } catch { } throw; }
                    catch (Exception ex) { try { group.RollBack(); } catch { } throw new McpException(McpErrorCodes.ServerError, $"Could not import '{filePath}': {ex.Message}", new JObject { ["kind"] = "RevitApiFailed" }); }
                }
                return (JToken)result;
            });
        }

        // -----------------------------------------------------------------
        // the picture itself
        // -----------------------------------------------------------------

        /// <summary>
        /// What an image looks like, for deciding whether a Reload actually
        /// changed it: its size, resolution and a hash of its 32-bit ARGB
        /// pixels. An image that cannot be read gives null.
        /// </summary>
        private static string PictureFingerprint(ImageType image)
        {
            try
            {
                // Locking the bits as 32bpp ARGB reads every bitmap in one common layout before
                // hashing. Width, height and both resolutions (in round-trip "R" format) are put
                // in front of the hash, so a change in size or DPI alone also changes the
                // fingerprint. Any exception gives null, which the caller treats as changed.
                using (System.Drawing.Bitmap bmp = image.GetImage())
                {
                    if (bmp == null) return null;
                    var bounds = new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height);
                    var data = bmp.LockBits(bounds, ImageLockMode.ReadOnly,
                        System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    byte[] pixels;
                    try
                    {
                        // Stride is negative for bottom-up bitmaps, so its absolute value is used
                        // as the row length. For example, 100 pixels × 4 bytes gives 400, and a
                        // height of 50 gives a 20000-byte buffer.
                        pixels = new byte[System.Math.Abs(data.Stride) * data.Height];
                        Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                    }
                    finally { bmp.UnlockBits(data); }

                    using (SHA256 hash = SHA256.Create())
                        return $"{bmp.Width}x{bmp.Height}@{bmp.HorizontalResolution:R}x{bmp.VerticalResolution:R}:" +
                               Convert.ToBase64String(hash.ComputeHash(pixels));
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// The full path of a file, or the text as given when it is not a
        /// valid path.
        /// </summary>
        internal static string FullPathOrSelf(string path)
        {
            // GetFullPath throws on text that is not a valid path, such as an empty string or
            // invalid characters; the raw text is then compared as it is.
            try { return Path.GetFullPath(path); }
            catch { return path; }
        }

    }
}
