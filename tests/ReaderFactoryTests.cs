/*
 * Checks that the factory gives an instance of the class with the same name for each of the eight
 * TCP and RS-485 class names, gives null for an unknown name, and that Start rejects a parameter
 * with a field missing.
 */
using System;
using RFIDLib;
using Xunit;

namespace RFIDLib.Tests
{
    public class ReaderFactoryTests
    {
        [Fact]
        public void GivesEachReaderByNameAndNullForAnUnknownName()
        {
            string[] strNames = { "TcpReader_2", "TcpReader_2_Key", "TcpReader_5", "TcpReader_DualBand",
                "RS485Reader_2", "RS485Reader_2_Key", "RS485Reader_5", "RS485Reader_DualBand" };
            foreach (string strName in strNames)
                Assert.Equal(strName, RFIDReaderFactory.GetRfidReader(strName).GetType().Name);
            Assert.Null(RFIDReaderFactory.GetRfidReader("UdpReader_5"));
        }

        [Theory]
        [InlineData("TcpReader_5", "127.0.0.1")]
        [InlineData("RS485Reader_5", "3,9600")]
        public void StartRejectsAMalformedParameter(string strClass, string strParam)
        {
            Exception e = Assert.Throws<Exception>(() => RFIDReaderFactory.GetRfidReader(strClass).Start(strParam));
            Assert.Equal("参数格式错误!", e.Message);
        }
    }
}
