/*
 * Stand-in for the native library: the reader of .vision scene files, its own plain format.
 * A file is a JSON array of change records, one per item, e.g.
 *   {"type": "Node", "action": "Create", "name": "box", "geometry": "boxMesh"}
 * "type" is a name in Kinds below; "action" Create (the default), Update or Delete; every other
 * key is a field of the item's class, by its exact name. Enums are written by name; vectors and
 * matrices as arrays in field order ([x, y, z]; matrices row by row). A bitmap's "data" is
 * base64 of its raw pixels, copied into native memory. Comments and trailing commas are
 * allowed; an unknown key is an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace colibri
{
    static class VisionFile
    {
        // The record types, each handed to the handler's Handle overload for its class.
        public static readonly Dictionary<string, System.Type> Kinds = new()
        {
            ["Material"] = typeof(ColibriMaterial),
            ["Geometry"] = typeof(ColibriGeometry),
            ["Node"] = typeof(ColibriNode),
            ["Decal"] = typeof(ColibriDecal),
            ["Instancer"] = typeof(Instancer),
            ["TextureAction"] = typeof(CbTextureAction),
            ["SceneSettings"] = typeof(SceneSettings),
            ["Camera"] = typeof(Camera),
            ["RectAreaLight"] = typeof(RectAreaLight),
            ["SpotLight"] = typeof(SpotLight),
            ["OmniLight"] = typeof(OmniLight),
            ["DirectLight"] = typeof(DirectLight),
            ["IESLight"] = typeof(IESLight),
            ["Animation"] = typeof(Animation),
            ["CustomExporterData"] = typeof(CustomExporterData),
        };

        // Where the bitmaps of the read under way put their native memory.
        [ThreadStatic] static List<IntPtr> blocks;

        static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            IncludeFields = true,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            Converters = { new JsonStringEnumConverter(), new BitmapConverter(), new Numbers<Vector2i>(), new Numbers<Vector3f>(),
                new Numbers<Vector4f>(), new Numbers<Matrix3f>(), new Numbers<Matrix4f>() },
        };

        // Reads every record; throws, naming the record, at the first bad one.
        public static List<(Action, object)> Read(string path, List<IntPtr> pixelBlocks)
        {
            var documentOptions = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
            var records = JsonNode.Parse(File.ReadAllText(path), null, documentOptions) as JsonArray ?? throw new InvalidDataException("not a JSON array");
            var list = new List<(Action, object)>();
            blocks = pixelBlocks;
            for (int i = 0; i < records.Count; i++)
            {
                try
                {
                    var record = records[i].AsObject();
                    var type = (string)record["type"];
                    var action = record["action"] == null ? Action.Create : Enum.Parse<Action>((string)record["action"], true);
                    if (type == null || !Kinds.ContainsKey(type))
                    {
                        throw new InvalidDataException("unknown type '" + type + "'");
                    }
                    record.Remove("type");
                    record.Remove("action");
                    var item = record.Deserialize(Kinds[type], options);
                    list.Add((action, item));
                }
                catch (Exception e)
                {
                    throw new InvalidDataException("record " + (i + 1) + ": " + e.Message, e);
                }
            }
            return list;
        }

        // A struct of numbers, from an array of them in field order.
        class Numbers<T> : JsonConverter<T> where T : struct
        {
            public override T Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions o)
            {
                object value = new T();
                var fields = typeof(T).GetFields();
                var array = JsonSerializer.Deserialize<double[]>(ref reader, o);
                if (array == null || array.Length != fields.Length)
                {
                    throw new JsonException(typeof(T).Name + " takes an array of " + fields.Length + " numbers");
                }
                for (int i = 0; i < fields.Length; i++)
                {
                    fields[i].SetValue(value, System.Convert.ChangeType(array[i], fields[i].FieldType));
                }
                return (T)value;
            }

            public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions o)
            {
                throw new NotSupportedException();
            }
        }

        // The file's form of a bitmap, its pixels in base64.
        class BitmapRecord
        {
            public string fileName;
            public ColibriBitmap.ColorType type;
            public uint width, height;
            public int numMipmaps;
            public string data;
        }

        // Copies a bitmap's pixels into native memory, padded with zeros up to the bitmap's size
        // (its base level, and half of that again with mipmaps).
        class BitmapConverter : JsonConverter<ColibriBitmap>
        {
            static readonly int[] bytesPerPixel = { 1, 2, 3, 4, 16, 4, 8, 4 };

            public override ColibriBitmap Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions o)
            {
                var r = JsonSerializer.Deserialize<BitmapRecord>(ref reader, o) ?? new BitmapRecord();
                var bitmap = new ColibriBitmap { fileName = r.fileName, type = r.type, width = r.width, height = r.height, numMipmaps = r.numMipmaps };
                if (r.data != null)
                {
                    var bytes = System.Convert.FromBase64String(r.data);
                    long size = (long)r.width * r.height * bytesPerPixel[(int)r.type] * (r.numMipmaps > 0 ? 3 : 2) / 2;
                    if (bytes.Length < size)
                    {
                        Array.Resize(ref bytes, (int)size);
                    }
                    bitmap.data = Marshal.AllocHGlobal(bytes.Length);
                    blocks.Add(bitmap.data);
                    Marshal.Copy(bytes, 0, bitmap.data, bytes.Length);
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
