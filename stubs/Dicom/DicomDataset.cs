// Replacement for fo-dicom: a dataset whose elements are kept as their little endian values,
// and its reader and writer (implicit or explicit VR little endian).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Dicom
{
    public class DicomDataset
    {
        private static readonly string[] LongVRs = { "OB", "OW", "OF", "SQ", "UT", "UN", "UC", "UR" };

        private readonly SortedDictionary<uint, Element> _elements = new SortedDictionary<uint, Element>();

        /// <summary>Adds or replaces an element; its VR comes from the dictionary.</summary>
        public DicomDataset Add<T>(DicomTag tag, params T[] values)
        {
            // Tags not declared in DicomTag resolve to UN here, so they are stored as text below.
            var vr = DicomDictionary.Default[tag];
            byte[] data;
            switch (vr)
            {
                case "US":
                    data = values.SelectMany(v => BitConverter.GetBytes(Convert.ToUInt16(v))).ToArray();
                    break;
                case "UL":
                    data = values.SelectMany(v => BitConverter.GetBytes(Convert.ToUInt32(v))).ToArray();
                    break;
                case "OB":
                    data = (byte[])(object)values;
                    break;
                default:
                    // Every other VR is stored as Latin-1 text joined with backslashes, and
                    // Specific Character Set is never consulted, unlike fo-dicom, which encodes
                    // text by it.
                    data = Encoding.Latin1.GetBytes(string.Join("\\", values.Select(v => Format(v, vr))));
                    break;
            }
            if (data.Length % 2 == 1)
            {
                Array.Resize(ref data, data.Length + 1);
                data[data.Length - 1] = (byte)(vr == "UI" || vr == "OB" ? 0 : ' ');
            }
            _elements[tag.Key] = new Element(tag, vr, data);
            return this;
        }

        /// <summary>The value of a string or date element, or the default value when it is missing or empty.</summary>
        public T Get<T>(DicomTag tag, T defaultValue)
        {
            Element element;
            if (!_elements.TryGetValue(tag.Key, out element) || element.Data.Length == 0)
            {
                return defaultValue;
            }
            // Only string and DateTime results work here, and any other T fails the cast on
            // return, whereas fo-dicom's Get converts to numbers and other types.
            var text = Encoding.Latin1.GetString(element.Data).TrimEnd('\0', ' ');
            if (typeof(T) == typeof(DateTime))
            {
                DateTime date;
                return DateTime.TryParseExact(text, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                    ? (T)(object)date
                    : defaultValue;
            }
            return (T)(object)text;
        }

        public void Clear()
        {
            _elements.Clear();
        }

        internal uint GetNumber(DicomTag tag)
        {
            Element element;
            if (!_elements.TryGetValue(tag.Key, out element) || element.Data.Length < 2)
            {
                return 0;
            }
            return element.Data.Length < 4 ? BitConverter.ToUInt16(element.Data, 0) : BitConverter.ToUInt32(element.Data, 0);
        }

        internal byte[] Encode(bool explicitVR)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                foreach (var element in _elements.Values)
                {
                    writer.Write(element.Tag.Group);
                    writer.Write(element.Tag.Element);
                    if (!explicitVR)
                    {
                        writer.Write((uint)element.Data.Length);
                    }
                    else if (LongVRs.Contains(element.VR))
                    {
                        writer.Write(Encoding.ASCII.GetBytes(element.VR));
                        writer.Write((ushort)0);
                        writer.Write((uint)element.Data.Length);
                    }
                    else
                    {
                        writer.Write(Encoding.ASCII.GetBytes(element.VR));
                        writer.Write((ushort)element.Data.Length);
                    }
                    writer.Write(element.Data);
                }
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>Reads elements until the stream reaches the end position.</summary>
        internal static DicomDataset Read(BinaryReader reader, bool explicitVR, long end)
        {
            var dataset = new DicomDataset();
            while (reader.BaseStream.Position < end)
            {
                var tag = new DicomTag(reader.ReadUInt16(), reader.ReadUInt16());
                var vr = DicomDictionary.Default[tag];
                uint length;
                if (!explicitVR)
                {
                    length = reader.ReadUInt32();
                }
                else
                {
                    vr = Encoding.ASCII.GetString(reader.ReadBytes(2));
                    if (LongVRs.Contains(vr))
                    {
                        reader.ReadUInt16();
                        length = reader.ReadUInt32();
                    }
                    else
                    {
                        length = reader.ReadUInt16();
                    }
                }
                // Undefined-length elements, such as sequences, throw here, while fo-dicom reads
                // them.
                if (length == uint.MaxValue)
                {
                    throw new InvalidDataException("Elements of undefined length are not supported.");
                }
                dataset._elements[tag.Key] = new Element(tag, vr, reader.ReadBytes((int)length));
            }
            return dataset;
        }

        internal static DicomDataset Decode(byte[] data, bool explicitVR)
        {
            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                return Read(reader, explicitVR, data.Length);
            }
        }

        private static string Format(object value, string vr)
        {
            if (value is DateTime)
            {
                var format = vr == "DA" ? "yyyyMMdd" : vr == "TM" ? "HHmmss" : "yyyyMMddHHmmss";
                return ((DateTime)value).ToString(format, CultureInfo.InvariantCulture);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        private sealed class Element
        {
            public Element(DicomTag tag, string vr, byte[] data)
            {
                Tag = tag;
                VR = vr;
                Data = data;
            }

            public DicomTag Tag { get; private set; }

            public string VR { get; private set; }

            public byte[] Data { get; private set; }
        }
    }
}
