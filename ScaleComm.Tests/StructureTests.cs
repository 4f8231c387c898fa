/*
 * Exercises the administrative side of the started service through both its SOAP client and its
 * REST endpoints. It covers the start log, adding, editing and deleting booths and scales, and
 * saving the configuration. REST calls answer "1" for success, "0" for failure and "2" for a
 * duplicate, where SOAP returns EntityChangeResult values. Each fact uses its own booth and scale
 * codes, since the Service collection shares one service and one database across facts.
 */
using System.Linq;
using ScaleComm.DataContext;
using ScaleComm.WcfService.Contracts.Entities;
using ScaleComm.WcfService.Contracts.Enumerations;
using Xunit;

namespace ScaleComm.Tests
{
    /// <summary>Start, booths, scales and configuration through the started service.</summary>
    [Collection("Service")]
    public class StructureTests
    {
        private readonly ServiceFixture service;

        public StructureTests(ServiceFixture service) => this.service = service;

        [Fact]
        public void StartLogsAndOpensBothHosts()
        {
            // The service writes this log entry on start, so finding it shows that start ran
            // against this database.
            Assert.True(ServiceFixture.Db(db => db.Logs.Any(l => l.Message == "ScaleComm Win Service Started.")));
            // One call through SOAP and one through REST show that both hosts answer.
            Assert.NotNull(service.Soap.GetBooth());
            Assert.StartsWith("[", ServiceFixture.Rest("JSON/GetBooth"));
        }

        [Fact]
        public void BoothsAreAddedEditedAndDeletedOverSoap()
        {
            Assert.Equal(EntityChangeResult.Success, service.Soap.AddBooth(new WcfBooth { Code = 11, Name = "Soap booth" }));
            // A second booth with the same code fails instead of overwriting the name.
            Assert.Equal(EntityChangeResult.Failure, service.Soap.AddBooth(new WcfBooth { Code = 11, Name = "Same code" }));
            Assert.Equal(EntityChangeResult.Success, service.Soap.EditBooth(new WcfBooth { Code = 11, Name = "Renamed" }));
            // Editing a code that has no booth fails.
            Assert.Equal(EntityChangeResult.Failure, service.Soap.EditBooth(new WcfBooth { Code = 999, Name = "Missing" }));
            Assert.Contains(service.Soap.GetBooth(), b => b.Code == 11 && b.Name == "Renamed");
            Assert.Equal(EntityChangeResult.Success, service.Soap.DeleteBooth(new WcfBooth { Code = 11 }));
            Assert.DoesNotContain(service.Soap.GetBooth(), b => b.Code == 11);
        }

        [Fact]
        public void BoothsAreAddedEditedAndDeletedOverRest()
        {
            Assert.Equal("1", ServiceFixture.Rest("JSON/AddBooth?code=12&name=Rest%20booth"));
            // Code is written before Name, and the space arrives decoded from %20.
            Assert.Contains("<Code>12</Code><Name>Rest booth</Name>", ServiceFixture.Rest("XML/GetBooth"));
            Assert.Contains("Success", ServiceFixture.Rest("XML/EditBooth?code=12&name=Fish"));
            Assert.Contains("{\"Code\":12,\"Name\":\"Fish\"}", ServiceFixture.Rest("JSON/GetBooth"));
            Assert.Equal("1", ServiceFixture.Rest("JSON/DeleteBooth?code=12"));
            // The trailing comma keeps this from matching a longer code such as 120.
            Assert.DoesNotContain("\"Code\":12,", ServiceFixture.Rest("JSON/GetBooth"));
        }

        [Fact]
        public void ScalesAreAddedEditedAndDeletedOverSoap()
        {
            service.Soap.AddBooth(new WcfBooth { Code = 21, Name = "Scales" });
            Assert.Equal(EntityChangeResult.Success, service.Soap.AddScale(new WcfScale { Code = 21, IpAddress = "127.0.0.21", BoothCode = 21 }));
            // The code alone decides a duplicate; a different address does not help.
            Assert.Equal(EntityChangeResult.Duplicate, service.Soap.AddScale(new WcfScale { Code = 21, IpAddress = "127.0.0.22", BoothCode = 21 }));

            var byBooth = service.Soap.GetScaleByBooth(21);
            Assert.Equal(new[] { 21 }, byBooth.Select(s => s.Code));
            // The send port is 3000 plus the code, so scale 21 gets 3021.
            Assert.Equal(3021, byBooth[0].TxPort);

            // A changed address restarts the scale's listener on its port; the scale moves to another booth.
            service.Soap.AddBooth(new WcfBooth { Code = 24, Name = "Moved" });
            // RxPort 3000 is passed here; the REST edit below reports 3000 without one being
            // given.
            Assert.Equal(EntityChangeResult.Success, service.Soap.EditScale(new WcfScale { Code = 21, IpAddress = "127.0.0.23", BoothCode = 24, RxPort = 3000 }));
            Assert.Empty(service.Soap.GetScaleByBooth(21));
            Assert.Equal(new[] { 21 }, service.Soap.GetScaleByBooth(24).Select(s => s.Code));
            Assert.Contains(service.Soap.GetScale(), s => s.Code == 21 && s.IpAddress == "127.0.0.23");
            // The listener dictionary is keyed by scale, and its key now holds the new address.
            Assert.Contains(ScaleComm.WcfService.Business.Sales.ListenerDictionary.Keys, s => s.Code == 21 && s.IPAddress == "127.0.0.23");

            // Scale 21 has no receipts, so, unlike the soft delete of a scale with receipts, its
            // row is removed.
            Assert.Equal(EntityChangeResult.Success, service.Soap.DeleteScale(new WcfScale { Code = 21 }));
            Assert.DoesNotContain(service.Soap.GetScale(), s => s.Code == 21);
            Assert.False(ServiceFixture.Db(db => db.Scales.Any(s => s.Code == 21)));

            // A scale that a sync added has no listener; it is deleted all the same.
            service.Soap.SyncScaleItems(new[] { new WcfScale { Code = 26, IpAddress = "127.0.0.28" } }, new WcfItem[0]);
            Assert.Equal(EntityChangeResult.Success, service.Soap.DeleteScale(new WcfScale { Code = 26 }));
            Assert.False(ServiceFixture.Db(db => db.Scales.Any(s => s.Code == 26)));
        }

        [Fact]
        public void ScalesAreAddedEditedAndRemovedOverRest()
        {
            ServiceFixture.Rest("JSON/AddBooth?code=22&name=Rest%20scales");
            Assert.Equal("1", ServiceFixture.Rest("JSON/AddScale?code=22&ip=127.0.0.24&boothcode=22"));
            // The same code again answers "2", the duplicate result.
            Assert.Equal("2", ServiceFixture.Rest("JSON/AddScale?code=22&ip=127.0.0.25&boothcode=22"));
            // The properties come out in alphabetical order, and Display is null when it is not
            // given.
            Assert.Contains("{\"BoothCode\":22,\"Code\":22,\"Display\":null,\"IpAddress\":\"127.0.0.24\"", ServiceFixture.Rest("JSON/GetScale"));
            ServiceFixture.Rest("JSON/AddBooth?code=25&name=Moved%20over%20REST");
            Assert.Equal("1", ServiceFixture.Rest("JSON/EditScale?code=22&ip=127.0.0.26&boothcode=25"));
            Assert.Contains("{\"BoothCode\":25,\"Code\":22,\"Display\":null,\"IpAddress\":\"127.0.0.26\",\"RxPort\":3000", ServiceFixture.Rest("JSON/GetScale"));
            // RemoveScale is the REST route that deletes a scale.
            Assert.Equal("1", ServiceFixture.Rest("JSON/RemoveScale?code=22"));
            Assert.DoesNotContain("127.0.0.26", ServiceFixture.Rest("JSON/GetScale"));
        }

        [Fact]
        public void ABoothWithScalesIsNotDeleted()
        {
            ServiceFixture.Rest("JSON/AddBooth?code=23&name=Kept");
            ServiceFixture.Rest("JSON/AddScale?code=23&ip=127.0.0.27&boothcode=23");
            // The booth still holds scale 23, so deletion answers "0" and the booth stays.
            Assert.Equal("0", ServiceFixture.Rest("JSON/DeleteBooth?code=23"));
            Assert.Contains(service.Soap.GetBooth(), b => b.Code == 23);
        }

        [Fact]
        public void ConfigurationIsSavedAndRead()
        {
            var before = service.Soap.GetConfuguration();
            // The stored server address is the loopback address.
            Assert.Equal("127.0.0.1", before.ServerIpAddress);
            int wanted = before.SendMaxRetryCount + 1;
            before.SendMaxRetryCount = wanted;
            // SetConfiguration accepts an empty Title.
            before.Title = "";

            Assert.Equal(ConfigurationChangeResult.Success, service.Soap.SetConfiguration(before));

            Assert.Equal(wanted, service.Soap.GetConfuguration().SendMaxRetryCount);
            // Saving updates the single configuration row instead of adding another.
            Assert.Equal(1, ServiceFixture.Db(db => db.Configurations.Count()));
            Assert.Equal(wanted, ServiceFixture.Db(db => db.Configurations.First().SendMaxRetryCount));
        }
    }
}
