// Stand-in for the native library: the reader of the .vision scene file, its own plain format.
// The file is a JSON array of change records, one per item:
//   {"type": "Node", "action": "Create", "name": "box", "geometry": "boxMesh", ...}
// "type" names the item (the table Kinds below), "action" is Create (the default), Update or
// Delete, and every other key is a field of the item's class, by its exact name. Enums are
// written by name, math values as arrays in field order ([x,y,z], matrices row by row) or as
// objects ({"x":1,...}). A bitmap's "data" is base64 of its raw pixels (as its type says),
// which the reader copies into native memory. Comments and trailing commas are allowed;
// unknown keys are errors.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace colibri
{
    static class VisionFile
    {
        public static readonly Dictionary<string, (System.Type clr, Func<IPluginChangeHandler, Action, object, PluginChangeResult> handle)> Kinds = new()
        {
            ["Material"] = Kind<ColibriMaterial>((h, a, x) => h.Handle(a, x)),
            ["Geometry"] = Kind<ColibriGeometry>((h, a, x) => h.Handle(a, x)),
            ["Node"] = Kind<ColibriNode>((h, a, x) => h.Handle(a, x)),
            ["Decal"] = Kind<ColibriDecal>((h, a, x) => h.Handle(a, x)),
            ["Instancer"] = Kind<Instancer>((h, a, x) => h.Handle(a, x)),
            ["TextureAction"] = Kind<CbTextureAction>((h, a, x) => h.Handle(a, x)),
            ["SceneSettings"] = Kind<SceneSettings>((h, a, x) => h.Handle(a, x)),
            ["Camera"] = Kind<Camera>((h, a, x) => h.Handle(a, x)),
            ["RectAreaLight"] = Kind<RectAreaLight>((h, a, x) => h.Handle(a, x)),
            ["SpotLight"] = Kind<SpotLight>((h, a, x) => h.Handle(a, x)),
            ["OmniLight"] = Kind<OmniLight>((h, a, x) => h.Handle(a, x)),
            ["DirectLight"] = Kind<DirectLight>((h, a, x) => h.Handle(a, x)),
            ["IESLight"] = Kind<IESLight>((h, a, x) => h.Handle(a, x)),
            ["Animation"] = Kind<Animation>((h, a, x) => h.Handle(a, x)),
            ["CustomExporterData"] = Kind<CustomExporterData>((h, a, x) => h.Handle(a, x)),
        };

        static (System.Type, Func<IPluginChangeHandler, Action, object, PluginChangeResult>) Kind<T>(Func<IPluginChangeHandler, Action, T, PluginChangeResult> handle)
        {
            return (typeof(T), (h, a, x) => handle(h, a, (T)x));
        }

        // The pixel blocks of the read under way.
        [ThreadStatic] static List<IntPtr> blocks;

        static readonly JsonSerializerOptions options = MakeOptions();

        static JsonSerializerOptions MakeOptions()
        {
            var o = new JsonSerializerOptions
            {
                IncludeFields = true,
                ReadCommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
                UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            };
            o.Converters.Add(new JsonStringEnumConverter());
            o.Converters.Add(new NumbersConverter<Vector2i>());
            o.Converters.Add(new NumbersConverter<Vector3f>());
            o.Converters.Add(new NumbersConverter<Vector4f>());
            o.Converters.Add(new NumbersConverter<Matrix3f>());
            o.Converters.Add(new NumbersConverter<Matrix4f>());
            o.Converters.Add(new BitmapConverter());
            return o;
        }

        /// <summary>
        /// Reads every record of the file; throws with the record's number on the first bad one.
        /// Pixel blocks allocated go to pixelBlocks, which the caller frees.
        /// </summary>
        public static List<(string, Action, object)> Read(string path, CbSettings settings, List<IntPtr> pixelBlocks)
        {
            var list = new List<(string, Action, object)>();
            var doc = JsonNode.Parse(File.ReadAllText(path), null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            if (doc is not JsonArray records)
            {
                throw new InvalidDataException("the file is not a JSON array of records");
            }
            blocks = pixelBlocks;
            try
            {
                for (int i = 0; i < records.Count; i++)
                {
                    try
                    {
                        if (records[i] is not JsonObject record)
                        {
                            throw new InvalidDataException("not an object");
                        }
                        var type = (string)record["type"];
                        var action = record["action"] == null ? Action.Create : Enum.Parse<Action>((string)record["action"]);
                        if (type == null || !Kinds.ContainsKey(type))
                        {
                            throw new InvalidDataException("unknown type '" + type + "'");
                        }
                        record.Remove("type");
                        record.Remove("action");
                        var item = record.Deserialize(Kinds[type].clr, options);
                        // Without LOD0 the full detail isn't loaded: the preview stands in for it.
                        if (item is ColibriNode node && settings.cosmosHighestLodLevel >= 1 && !string.IsNullOrEmpty(node.previewGeometry))
                        {
                            node.geometry = node.previewGeometry;
                        }
                        list.Add((type, action, item));
                    }
                    catch (Exception e)
                    {
                        throw new InvalidDataException("record " + (i + 1) + ": " + e.Message, e);
                    }
                }
            }
            finally
            {
                blocks = null;
            }
            return list;
        }

        /// <summary>Reads a struct of numbers from an array in field order or an object.</summary>
        class NumbersConverter<T> : JsonConverter<T> where T : struct
        {
            public override T Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions o)
            {
                object value = new T();
                var fields = typeof(T).GetFields(BindingFlags.Public | BindingFlags.Instance);
                var node = JsonNode.Parse(ref reader) ?? throw new JsonException(typeof(T).Name + " can't be null");
                if (node is JsonArray array)
                {
                    if (array.Count != fields.Length)
                    {
                        throw new JsonException(typeof(T).Name + " needs " + fields.Length + " numbers");
                    }
                    for (int i = 0; i < fields.Length; i++)
                    {
                        fields[i].SetValue(value, array[i].Deserialize(fields[i].FieldType));
                    }
                }
                else
                {
                    foreach (var field in node.AsObject())
                    {
                        var f = typeof(T).GetField(field.Key) ?? throw new JsonException(typeof(T).Name + " has no field " + field.Key);
                        f.SetValue(value, field.Value.Deserialize(f.FieldType));
                    }
                }
                return (T)value;
            }

            public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions o)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>The file's form of a bitmap: the pixels as base64.</summary>
        class BitmapRecord
        {
            public string fileName;
            public ColibriBitmap.ColorType type;
            public uint width, height;
            public int numMipmaps;
            public string data;
        }

        /// <summary>
        /// Copies a bitmap's pixels into native memory. A block shorter than the bitmap's size
        /// (its base level, plus half again with mipmaps) is padded with zeros.
        /// </summary>
        class BitmapConverter : JsonConverter<ColibriBitmap>
        {
            static readonly int[] bytesPerPixel = { 1, 2, 3, 4, 16, 4, 8, 4 };

            public override ColibriBitmap Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions o)
            {
                var r = JsonSerializer.Deserialize<BitmapRecord>(ref reader, o);
                if (r == null)
                {
                    return default;
                }
                var bitmap = new ColibriBitmap { fileName = r.fileName, type = r.type, width = r.width, height = r.height, numMipmaps = r.numMipmaps };
                if (r.data != null)
                {
                    var pixels = System.Convert.FromBase64String(r.data);
                    long size = (long)r.width * r.height * bytesPerPixel[(int)r.type];
                    if (r.numMipmaps > 0)
                    {
                        size += size / 2;
                    }
                    if (pixels.Length < size)
                    {
                        Array.Resize(ref pixels, (int)size);
                    }
                    bitmap.data = Marshal.AllocHGlobal(pixels.Length);
                    blocks.Add(bitmap.data);
                    Marshal.Copy(pixels, 0, bitmap.data, pixels.Length);
                }
                return bitmap;
            }

            public override void Write(Utf8JsonWriter writer, ColibriBitmap value, JsonSerializerOptions o)
            {
                throw new NotSupportedException();
            }
        }
    }
}
