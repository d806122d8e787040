/*
 * Checks the UWP data models and helpers: joining received BLE data parts, reading names, types
 * and levels from device paths, how paths are displayed, and JSON round trips of the saved models.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ElteVio.UWP.Extensions;
using ElteVio.UWP.Helpers;
using ElteVio.UWP.Models;
using ElteVio.UWP.StaticData;
using Xunit;

namespace ElteVio.Tests
{
    public class ReceivedDataTests
    {
        static ReceivedDataPart Part(long time, string text) => new ReceivedDataPart(time, Encoding.UTF8.GetBytes(text));

        [Fact]
        public void PartsCombineInTimeOrderAndLastPartEndsCommand()
        {
            var parts = new List<ReceivedDataPart>();

            // Parts may arrive out of order: here the part stamped 2 comes first. A second part
            // with the same time and bytes as one already held is refused with false.
            Assert.True(parts.ConcatDataPart(Part(2, "b\r\n" + StaticServices.END_OF_COMMAND)));
            Assert.True(parts.ConcatDataPart(Part(1, "/a\r\n")));
            Assert.False(parts.ConcatDataPart(Part(1, "/a\r\n")));

            // CombineData joins the parts by time, time 1 first, whatever the list order;
            // END_OF_COMMAND supplies the closing --End-- line.
            Assert.Equal("/a\r\nb\r\n--End-- \r\n", parts.CombineData());
            // The list itself keeps arrival order, so index 0 holds the part that ends with the
            // end marker.
            Assert.False(parts[1].IsLastPart);
            Assert.True(parts[0].IsLastPart);
        }

        [Fact]
        public void ErrorAndEmptyParts()
        {
            Assert.True(Part(1, "ERROR 3").HasError);
            var empty = new ReceivedDataPart(1, new byte[0]);
            Assert.False(empty.HasError);
            Assert.False(empty.IsLastPart);
            // Empty bytes give null text rather than an empty string, and an empty list combines
            // to null.
            Assert.Null(empty.StringData);
            Assert.Null(new List<ReceivedDataPart>().CombineData());
        }

        [Fact]
        public void LogFileRequestIsBuiltFromProtocol()
        {
            Assert.Equal("GETLOG*FILE*/log_1\r\n", string.Concat(StaticServices.GetLogFile, "log_1", StaticServices.END_OF_LINE));
        }
    }

    public class DeviceFileTests
    {
        /// <summary>
        /// A trailing slash marks a folder. The level counts path segments from 0, so
        /// /dir/sub/file_1 is level 2. An empty path gives no name, Unknown and -1.
        /// </summary>
        [Theory]
        [InlineData("/dir/", "dir", FileType.Folder, 0)]
        [InlineData("/dir/sub/file_1", "file_1", FileType.File, 2)]
        [InlineData("", null, FileType.Unknown, -1)]
        public void NameTypeAndLevelFromPath(string path, string name, FileType type, int level)
        {
            var info = new DeviceFileInfoModel(path);

            Assert.Equal(name, info.Name);
            Assert.Equal(type, info.FileType);
            Assert.Equal(level, info.NodeLevel);
        }

        [Fact]
        public void PathDisplayShowsMemDataOnlyForFiles()
        {
            // A file shows its mem data text, the last argument; a folder shows its name.
            Assert.Equal("file 1 (3)", new PathDisplay("file_1", "file 1", "/file_1", FileType.File, "file 1 (3)").ToString());
            Assert.Equal("dir", new PathDisplay("dir", "dir", "/dir", FileType.Folder, "dir (3)").ToString());
        }
    }

    public class JsonHelperTests
    {
        [Fact]
        public void CustomersAndUsersRoundTrip()
        {
            var customer = new CustomerModel(Guid.NewGuid(), "Co", "Ann", "Street 1", "1000", "Town", "123", "a@b.c", "C-1");
            var user = new UserModel(Guid.NewGuid(), "Lab", "Bob", "Road 2", "2000", "City", "456", "b@c.d", "Tester", "logo.png");

            // Each list goes through JSON and back, keeping the ids and the last constructor
            // values.
            var customers = JsonHelper.AsObjectList<CustomerModel>(JsonHelper.AsJsonList(new List<CustomerModel> { customer }));
            var users = JsonHelper.AsObjectList<UserModel>(JsonHelper.AsJsonList(new List<UserModel> { user }));

            Assert.Equal(customer.Id, Assert.Single(customers).Id);
            Assert.Equal("C-1", customers[0].CustomerNo);
            Assert.Equal(user.Id, Assert.Single(users).Id);
            Assert.Equal("logo.png", users[0].ImagePath);
        }

        [Fact]
        public void SavedMeasurementsAndLogsReadBack()
        {
            var saved = new MemsStructure("note", new List<MemNode> { new MemNode("/Site/M1_", "R = 550 MOhm") });
            var logs = new List<LogMemData> { new LogMemData("/log_1", "log 1", "t;v\r\n1;2") };

            // The CRLF inside the CSV text must survive the round trip.
            var structure = JsonHelper.AsObject<MemsStructure>(JsonHelper.AsJson(saved));
            var log = Assert.Single(JsonHelper.AsObjectList<LogMemData>(JsonHelper.AsJsonList(logs)));

            Assert.Equal("note", structure.Comment);
            Assert.Equal("R = 550 MOhm", Assert.Single(structure.MemNodes).MemData);
            Assert.Equal("/log_1", log.MemPath);
            Assert.Equal("t;v\r\n1;2", log.CsvData);
        }
    }
}
