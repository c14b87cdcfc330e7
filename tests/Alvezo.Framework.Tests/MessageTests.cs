/*
 * Unit tests for message framing cover the outgoing frame layout and the decoder's handling of
 * noise, false start bytes and frames split across reads. A third test checks the command list
 * that RS232CommandManager loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alvezo.Framework.Commands;
using Alvezo.Framework.Messages;
using Xunit;

namespace Alvezo.Framework.Tests
{
    public class MessageTests
    {
        [Fact]
        public void OutgoingFrameHoldsZoneCommandLengthAndData()
        {
            StructuredMessage message = new StructuredMessage() { Zone = StructuredMessageZone.One, Command = 0x0D, Data = new byte[] { 0xF0 } };

            // For one data byte the frame is six bytes: start, zone 1, command, length 1, 0xF0,
            // end.
            Assert.Equal(new byte[] { 0x21, 0x01, 0x0D, 0x01, 0xF0, 0x0D }, message.ToBytes());
        }

        [Fact]
        public void IncomingFramesAreFoundByLengthAcrossReads()
        {
            StructuredMessageDecoder decoder = new StructuredMessageDecoder();
            List<StructuredMessage> messages = new List<StructuredMessage>();

            // Noise, a start byte whose frame does not end where its length says, then a name
            // holding 0x0D and 0x21 split over three reads, and a second frame in the last read.
            byte[] bytes = { 0x00, 0x21, 0x01, 0x53, 0x00, 0x01, 0x41, 0x00, 0x21, 0x01, 0x53, 0x00, 0x06, 0x0D, 0x21, 0x41, 0x20, 0x00, 0x00, 0x0D, 0x21, 0x01, 0x0D, 0x00, 0x01, 0x1E, 0x0D };

            // The start byte at index 1 claims one data byte, so its end should be at index 7,
            // which holds 0x00. That start is dropped, and the frame from index 8 needs 12 bytes
            // (length 6 plus 6) but has only 7 after two reads.
            messages.AddRange(decoder.Decode(bytes.Take(10).ToArray(), 10));
            messages.AddRange(decoder.Decode(bytes.Skip(10).Take(5).ToArray(), 5));
            Assert.Empty(messages);
            messages.AddRange(decoder.Decode(bytes.Skip(15).ToArray(), bytes.Length - 15));

            Assert.Equal(2, messages.Count);
            Assert.Equal(StructuredMessageZone.One, messages[0].Zone);
            Assert.Equal(0x53, messages[0].Command);
            Assert.Equal(new byte[] { 0x0D, 0x21, 0x41, 0x20, 0x00, 0x00 }, messages[0].Data);
            // Trimming removes the trailing NULs and the space, leaving 0x0D, '!' and 'A'.
            Assert.Equal("\r!A", messages[0].DataAsString(true));
            Assert.Equal(0x0D, messages[1].Command);
            Assert.Equal(new byte[] { 30 }, messages[1].Data);
        }

        [Fact]
        public void CommandManagerReadsTheShippedFile()
        {
            List<RS232Command> commands = RS232CommandManager.Instance.Commands;

            Assert.Equal(24, commands.Count);
            Assert.Contains(commands, command => (command.Name == "Volume") && (command.Code == 0x0D));
            Assert.Contains(commands, command => (command.Name == "Test Packages") && (command.Code == 0xF4));
        }
    }
}
