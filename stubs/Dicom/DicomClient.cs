// Replacement for fo-dicom: a DICOM upper layer client. Send makes one association over TCP for all the added
// requests, sends each DIMSE message in P-DATA fragments, reads the responses and releases the association.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace Dicom.Network
{
    public class DicomClient
    {
        private const uint MaxPduLength = 16384;

        private readonly List<DicomRequest> _requests = new List<DicomRequest>();

        private Stream _stream;

        private uint _peerMaxPduLength;

        public void AddRequest(DicomRequest request)
        {
            _requests.Add(request);
        }

        public void Send(string remoteHost, int remotePort, bool useTls, string callingAe, string calledAe)
        {
            // useTls is never read, so the connection is always plain TCP, whereas fo-dicom's
            // DicomClient wraps the stream in TLS when it is true.
            using (var tcp = new TcpClient(remoteHost, remotePort))
            {
                _stream = tcp.GetStream();
                _stream.ReadTimeout = 30000;
                var sopClasses = _requests.Select(r => r.SOPClassUID.UID).Distinct().ToList();
                WritePdu(1, AssociateRequest(callingAe, calledAe, sopClasses));
                var accepted = ReadAssociateAccept();
                ushort messageId = 1;
                foreach (var request in _requests)
                {
                    var contextId = (byte)(2 * sopClasses.IndexOf(request.SOPClassUID.UID) + 1);
                    if (!accepted.Contains(contextId))
                    {
                        throw new IOException("The peer did not accept " + request.SOPClassUID.UID);
                    }
                    var command = request.Command
                        .Add(DicomTag.MessageID, messageId++)
                        .Add(DicomTag.CommandDataSetType, (ushort)0x0000)
                        .Encode(false);
                    SendMessage(contextId, new DicomDataset().Add(DicomTag.CommandGroupLength, (uint)command.Length).Encode(false).Concat(command).ToArray(), true);
                    SendMessage(contextId, request.Dataset.Encode(true), false);
                    DicomDataset response;
                    do
                    {
                        response = DicomDataset.Decode(ReceiveMessagePart(true), false);
                        var dataset = response.GetNumber(DicomTag.CommandDataSetType) != 0x0101
                            ? DicomDataset.Decode(ReceiveMessagePart(false), true)
                            : null;
                        request.PostResponse(response.GetNumber(DicomTag.Status), dataset);
                    }
                    while ((response.GetNumber(DicomTag.Status) & 0xFF00) == 0xFF00);
                }
                WritePdu(5, new byte[4]);
                ReadPdu();
            }
        }

        private static byte[] AssociateRequest(string callingAe, string calledAe, List<string> sopClasses)
        {
            var body = new MemoryStream();
            body.Write(new byte[] { 0, 1, 0, 0 });
            body.Write(Encoding.ASCII.GetBytes(calledAe.PadRight(16).Substring(0, 16)));
            body.Write(Encoding.ASCII.GetBytes(callingAe.PadRight(16).Substring(0, 16)));
            body.Write(new byte[32]);
            body.Write(Item(0x10, Encoding.ASCII.GetBytes("1.2.840.10008.3.1.1.1")));
            for (var i = 0; i < sopClasses.Count; i++)
            {
                body.Write(Item(0x20, new byte[] { (byte)(2 * i + 1), 0, 0, 0 }
                    .Concat(Item(0x30, Encoding.ASCII.GetBytes(sopClasses[i])))
                    .Concat(Item(0x40, Encoding.ASCII.GetBytes(DicomUID.ExplicitVRLittleEndian.UID)))
                    .ToArray()));
            }
            var maxLength = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(maxLength, MaxPduLength);
            body.Write(Item(0x50, Item(0x51, maxLength).Concat(Item(0x52, Encoding.ASCII.GetBytes(DicomFile.ImplementationClassUID.UID))).ToArray()));
            return body.ToArray();
        }

        private static byte[] Item(byte type, byte[] content)
        {
            return new byte[] { type, 0, (byte)(content.Length >> 8), (byte)content.Length }.Concat(content).ToArray();
        }

        /// <summary>Reads the A-ASSOCIATE-AC and returns the ids of the accepted presentation contexts.</summary>
        private List<byte> ReadAssociateAccept()
        {
            var pdu = ReadPdu();
            if (pdu.Key != 2)
            {
                throw new IOException("The association was rejected or aborted (PDU type " + pdu.Key + ").");
            }
            var accepted = new List<byte>();
            _peerMaxPduLength = 0;
            foreach (var item in Items(pdu.Value, 68, pdu.Value.Length))
            {
                if (item.Type == 0x21 && pdu.Value[item.Offset + 2] == 0)
                {
                    accepted.Add(pdu.Value[item.Offset]);
                }
                if (item.Type == 0x50)
                {
                    foreach (var subItem in Items(pdu.Value, item.Offset, item.Offset + item.Length).Where(i => i.Type == 0x51))
                    {
                        _peerMaxPduLength = BinaryPrimitives.ReadUInt32BigEndian(pdu.Value.AsSpan(subItem.Offset));
                    }
                }
            }
            return accepted;
        }

        private static IEnumerable<(byte Type, int Offset, int Length)> Items(byte[] data, int start, int end)
        {
            for (var i = start; i + 4 <= end; i += 4 + BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(i + 2)))
            {
                yield return (data[i], i + 4, BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(i + 2)));
            }
        }

        /// <summary>Sends a command or a dataset in P-DATA-TF PDUs that fit the peer's maximum length.</summary>
        private void SendMessage(byte contextId, byte[] data, bool command)
        {
            var fragment = _peerMaxPduLength == 0 ? data.Length : (int)_peerMaxPduLength - 6;
            var offset = 0;
            do
            {
                var count = Math.Min(fragment, data.Length - offset);
                var pdv = new byte[6 + count];
                BinaryPrimitives.WriteUInt32BigEndian(pdv, (uint)(count + 2));
                pdv[4] = contextId;
                pdv[5] = (byte)((command ? 1 : 0) | (offset + count == data.Length ? 2 : 0));
                Array.Copy(data, offset, pdv, 6, count);
                WritePdu(4, pdv);
                offset += count;
            }
            while (offset < data.Length);
        }

        /// <summary>Reads P-DATA-TF PDUs until the last fragment of a command or a dataset.</summary>
        private byte[] ReceiveMessagePart(bool command)
        {
            var data = new MemoryStream();
            while (true)
            {
                var pdu = ReadPdu();
                if (pdu.Key != 4)
                {
                    throw new IOException("The association was aborted (PDU type " + pdu.Key + ").");
                }
                var last = false;
                for (var i = 0; i < pdu.Value.Length; i += 4 + (int)BinaryPrimitives.ReadUInt32BigEndian(pdu.Value.AsSpan(i)))
                {
                    var length = (int)BinaryPrimitives.ReadUInt32BigEndian(pdu.Value.AsSpan(i));
                    if (((pdu.Value[i + 5] & 1) == 1) != command)
                    {
                        throw new IOException("Unexpected message fragment.");
                    }
                    data.Write(pdu.Value, i + 6, length - 2);
                    last = (pdu.Value[i + 5] & 2) == 2;
                }
                if (last)
                {
                    return data.ToArray();
                }
            }
        }

        private void WritePdu(byte type, byte[] body)
        {
            var header = new byte[6];
            header[0] = type;
            BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(2), (uint)body.Length);
            _stream.Write(header);
            _stream.Write(body);
        }

        private KeyValuePair<byte, byte[]> ReadPdu()
        {
            var header = new byte[6];
            _stream.ReadExactly(header);
            var body = new byte[BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(2))];
            _stream.ReadExactly(body);
            return new KeyValuePair<byte, byte[]>(header[0], body);
        }
    }
}
