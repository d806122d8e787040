/*
 * Pins the exact command text sent to the device: fields joined by asterisks, a slash put before
 * each path, and CRLF at the end.
 */
using System;
using ElteVio.Constants;
using Xunit;
using static ElteVio.Constants.DeviceConstants;

namespace ElteVio.Tests
{
    public class DeviceConstantsTests
    {
        [Fact]
        public void X6_CommandStrings()
        {
            Assert.Equal("GETMEM*LIST\r\n", Commands.GetMemList);
            Assert.Equal("GETMEM*ALL*\r\n", Commands.GetMemAll);
            Assert.Equal("GETMEM*FILE*/a/b\r\n", Commands.GetMemFile("a/b"));
            Assert.Equal("REMOVEMEM*DIR*/a\r\n", Commands.RemoveMemDir("a"));
            Assert.Equal("REMOVEMEM*FILE*/a/b\r\n", Commands.RemoveMemFile("a/b"));
            Assert.Equal("GETLOG*LIST\r\n", Commands.GetLogList);
            Assert.Equal("GETLOG*ALL\r\n", Commands.GetLogAll);
            Assert.Equal("GETLOG*FILE*/log1\r\n", Commands.GetLogFile("log1"));
            Assert.Equal("FORMAT\r\n", Commands.Format);
        }

        [Fact]
        public void CreateCommandsAddLengthFromNewestFirmwareOn()
        {
            Assert.Equal("MAKEMEM*DIR*/ab\r\n", Commands.MakeMemDir("ab", new Version("3.4")));
            Assert.Equal("MAKEMEM*DIR*/ab\r\n", Commands.MakeMemDir("ab", null));
            Assert.Equal("MAKEMEM*DIR*/ab*18\r\n", Commands.MakeMemDir("ab", new Version("3.5")));
            // 3.4.9 is still below 3.5, so no length is added.
            Assert.Equal("MAKEMEM*FILE*/ab/c\r\n", Commands.MakeMemFile("ab/c", new Version("3.4.9")));
            Assert.Equal("MAKEMEM*FILE*/ab/c*21\r\n", Commands.MakeMemFile("ab/c", new Version("3.5.1")));
        }
    }
}
