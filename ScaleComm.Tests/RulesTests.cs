/*
 * Checks the conversions that the receive and receipt code depends on. It reads a fixed-width
 * scale register line and its second-article part into string fields, and reads and validates an
 * 18-digit receipt barcode. It also turns scale and Persian day strings into Gregorian DateTime
 * values and classifies save errors by the message of their inner exception. Each fact builds its
 * own input and shares no state with the others.
 */
using System;
using ScaleComm.DibalWrapper;
using ScaleComm.WcfService.Business;
using SydaRen.CommonComponents.DataAccess;
using SydaRen.CommonComponents.Helpers;
using Xunit;

namespace ScaleComm.Tests
{
    /// <summary>The rules that the receive and receipt jobs rest on, without a database.</summary>
    public class RulesTests
    {
        [Fact]
        public void RegisterAndItsSecondArticleAreCutAtTheirWidths()
        {
            // The asserts below show how the arguments land: ticket 42, item 101, weight 1500,
            // amount 1500, price 1000 and total 2400. Each is zero-padded to its field: six digits
            // for ticket, item and weight, nine for amount and total, and seven for price. The
            // whole line comes to 130 characters.
            string line = ServiceFixture.Register(42, 101, 1500, 1500, 1000, 2400, "1430150702",
                ServiceFixture.Article2(104, 100, 900, 900));

            // The array overload yields one object per line. The register keeps its second article
            // as a raw string, which the single-string overload then cuts into its own fields.
            var register = Reflection.StringToClass<Register_LY>(new[] { line })[0];
            var article2 = Reflection.StringToClass<LineArticle2>(register.LineArticle2);

            Assert.Equal(130, line.Length);
            Assert.Equal("000042", register.TicketNumber);
            Assert.Equal("000002400", register.TotalAmount);
            Assert.Equal("000101", register.ItemCode);
            Assert.Equal("001500", register.Weight);
            Assert.Equal("000001500", register.Amount);
            Assert.Equal("0001000", register.Price);
            Assert.Equal("1430150702", register.DateTimeString);
            Assert.Equal("000104", article2.ItemCode);
            Assert.Equal("000100", article2.Weight);
            // The second article's amount takes ten digits, one more than the register's own
            // amount.
            Assert.Equal("0000000900", article2.Amount);
            Assert.Equal("0000900", article2.Price);
        }

        [Fact]
        public void ReceiptBarCodeIsParsedAndValidated()
        {
            // The asserted values fit the code as 25, then two digits of item count (02), seven of
            // total price (0001400), four of receipt number (0002) and three of scale code (007).
            var valid = Reflection.StringToClass<ReceiptBarCode>("250200014000002007");
            Assert.True(valid.IsValid);
            Assert.Equal(2, valid.ItemCount);
            Assert.Equal(1400d, valid.TotalPrice);
            Assert.Equal(2, valid.ReceiptNumber);
            Assert.Equal(7, valid.ScaleCode);

            // Any prefix but 25, or a zero field, makes the code invalid.
            Assert.False(Reflection.StringToClass<ReceiptBarCode>("260200014000002007").IsValid);
            // Here the receipt-number field is 0000.
            Assert.False(Reflection.StringToClass<ReceiptBarCode>("250200014000000007").IsValid);
        }

        [Fact]
        public void ScaleDateTimeIsReadInThePersianCalendar()
        {
            // The ten digits read as hour, minute, day, month and two-digit Persian year. So 14:30
            // on 15/07/1402 is 2023-10-07, and 09:05 on 01/01/1395 is 2016-03-20.
            Assert.Equal(new DateTime(2023, 10, 7, 14, 30, 0), "1430150702".ToDateTime());
            Assert.Equal(new DateTime(2016, 3, 20, 9, 5, 0), "0905010195".ToDateTime());
            // A string of the wrong length, or one with day 99 and month 13, gives
            // DateTime.MinValue instead of throwing.
            Assert.Equal(DateTime.MinValue, "14301507".ToDateTime());
            Assert.Equal(DateTime.MinValue, "1430991302".ToDateTime());
        }

        [Fact]
        public void PersianDayIsReadFromStartToEnd()
        {
            // Here the eight digits are a four-digit Persian year, a month and a day. Start gives
            // midnight and End gives the last millisecond of that day.
            Assert.Equal(new DateTime(2023, 10, 7), "14020715".ToDateTime(DateTimeHelpers.TimeOfDay.Start));
            Assert.Equal(new DateTime(2023, 10, 7, 23, 59, 59, 999), "14020715".ToDateTime(DateTimeHelpers.TimeOfDay.End));
            // Unlike the ten-digit scale form, a malformed day string throws a plain Exception
            // instead of returning MinValue.
            var e = Assert.Throws<Exception>(() => "1402".ToDateTime(DateTimeHelpers.TimeOfDay.Start));
            Assert.Equal("Invalid String Format", e.Message);
        }

        [Theory]
        [InlineData("UNIQUE constraint failed: Booths.Code", EntityFrameworkWrapper.EFException.ExceptionType.Unique)]
        [InlineData("FOREIGN KEY constraint failed", EntityFrameworkWrapper.EFException.ExceptionType.ForeignKey)]
        [InlineData("The DELETE statement conflicted with the REFERENCE constraint", EntityFrameworkWrapper.EFException.ExceptionType.ForeignKey)]
        [InlineData("Violation of PRIMARY KEY constraint", EntityFrameworkWrapper.EFException.ExceptionType.Primary)]
        [InlineData("Timeout expired", EntityFrameworkWrapper.EFException.ExceptionType.Unknown)]
        public void SaveErrorsAreClassifiedByTheirMessage(string message, EntityFrameworkWrapper.EFException.ExceptionType type)
        {
            // The outer message is the same in every case, so the type can only come from the
            // inner exception's text. A message that matches no known constraint, such as a
            // timeout, gives Unknown.
            var wrapped = new Exception("An error occurred while updating the entries.", new Exception(message));
            Assert.Equal(type, new EntityFrameworkWrapper.EFException(wrapped).Type);
        }
    }
}
