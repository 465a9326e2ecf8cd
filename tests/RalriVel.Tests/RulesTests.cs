/*
 * Checks the app's rules directly, without starting the app: the input validation rules, the
 * server date converter, the string Encrypt and Decrypt extensions, and how an address sorts its
 * barriers. The theories pair each input with the expected result.
 */
using System.Text.Json;
using RalriVel.Extensions;
using RalriVel.Infrastructure;
using RalriVel.Models;
using RalriVel.Validations;

namespace RalriVel.Tests;

/// <summary>
/// The rules the app rests on: validation, dates, camera passwords, barrier order.
/// </summary>
public class RulesTests
{
    /// <summary>
    /// Only exactly ten digits pass; nine digits, eleven with the leading 7, a letter or a space
    /// alone all fail.
    /// </summary>
    [Theory]
    [InlineData("9001234567", true)]
    [InlineData("900123456", false)]
    [InlineData("79001234567", false)]
    [InlineData("900123456a", false)]
    [InlineData(" ", false)]
    public void PhoneNumberIsTenDigitsWithoutCountryCode(string phone, bool valid)
        => Assert.Equal(valid, new IsTruePhoneNumberRule<string>().Check(phone));

    [Fact]
    public void SmsCodeRuleFollowsTheTransportLength()
    {
        // ValidationLength can change after construction; Check and ValidationMessage both follow
        // it, and the message's word form differs for 6 and 4.
        var rule = new IsTrueSMSCodeRule<string> { ValidationLength = 6 };
        Assert.True(rule.Check("123456"));
        Assert.False(rule.Check("1234"));
        Assert.False(rule.Check("12a456"));
        Assert.Equal("6 цифр", rule.ValidationMessage);

        rule.ValidationLength = 4;
        Assert.True(rule.Check("4567"));
        Assert.False(rule.Check("123456"));
        Assert.Equal("4 цифры", rule.ValidationMessage);
    }

    /// <summary>
    /// Lowercase Cyrillic and surrounding spaces pass; a hyphen, too few or too many characters,
    /// and letters with no Latin look-alike fail.
    /// </summary>
    [Theory]
    [InlineData("а123вс77", true)]
    [InlineData(" A123BC777 ", true)]
    [InlineData("A12", false)]
    [InlineData("A123-BC77", false)]
    [InlineData("Ж123ЖЖ77", false)]
    [InlineData("A123BC7777777", false)]
    public void CarNumberTakesLatinOrLookAlikeCyrillic(string plate, bool valid)
        => Assert.Equal(valid, new IsTrueCarNumberRule<string>().Check(plate));

    /// <summary>
    /// Both bounds are inclusive: 100 and 30000 pass, 99 and 30001 fail, and a word fails.
    /// </summary>
    [Theory]
    [InlineData("100", true)]
    [InlineData("30000", true)]
    [InlineData("99", false)]
    [InlineData("30001", false)]
    [InlineData("сто", false)]
    public void PaySumStaysInItsRange(string sum, bool valid)
        => Assert.Equal(valid, new IsTrueDecimalRule<string> { MinValue = 100, MaxValue = 30000 }.Check(sum));

    [Fact]
    public void ValidatableObjectListsTheMessagesOfFailingRules()
    {
        var value = new ValidatableObject<string> { Value = "A1" };
        value.Validations.Add(new IsNotNullOrEmptyRule<string> { ValidationMessage = "empty" });
        value.Validations.Add(new IsTrueCarNumberRule<string> { ValidationMessage = "plate" });

        // "A1" is not empty but is no plate, so only the plate rule's message lands in Errors.
        Assert.False(value.Validate());
        Assert.Equal(["plate"], value.Errors);

        value.Value = "A123BC77";
        Assert.True(value.Validate());
        // A passing Validate leaves Errors empty.
        Assert.Empty(value.Errors);
    }

    [Fact]
    public void ServerDatesAreReadInBothForms()
    {
        var options = new JsonSerializerOptions { Converters = { new MSDateTimeJsonConverter() } };

        // /Date(86400000)/ counts milliseconds from 1970; 86,400,000 ms is one day, hence 2
        // January 1970.
        Assert.Equal(new DateTime(1970, 1, 2), JsonSerializer.Deserialize<DateTime>("\"/Date(86400000)/\"", options));
        Assert.Equal(new DateTime(2026, 12, 13, 10, 30, 0), JsonSerializer.Deserialize<DateTime>("\"2026-12-13T10:30:00\"", options));

        // Written in the same form, so it reads back.
        var written = JsonSerializer.Serialize(new DateTime(1970, 1, 2), options);
        // A DateTime is written back in the /Date(ms)/ form, not the ISO one.
        Assert.Equal("\"/Date(86400000)/\"", written);
        Assert.Equal(new DateTime(1970, 1, 2), JsonSerializer.Deserialize<DateTime>(written, options));
    }

    [Fact]
    public void CameraPasswordSurvivesTheRoundTrip()
    {
        var first = "cam-pass".Encrypt();
        var second = "cam-pass".Encrypt();

        // Two encryptions of the same text differ, yet each decrypts to it.
        Assert.NotEqual(first, second);
        Assert.Equal("cam-pass", first.Decrypt());
        Assert.Equal("cam-pass", second.Decrypt());
        // With another key Decrypt throws rather than returning altered text.
        Assert.ThrowsAny<Exception>(() => "cam-pass".Encrypt("one key").Decrypt("another key"));
    }

    [Fact]
    public void BarriersAreOrderedByGroupThenName()
    {
        var address = new Address
        {
            Barriers =
            [
                new EBarrier { Id = 1, GroupName = "Выезд", Name = "Б" },
                new EBarrier { Id = 2, GroupName = "Въезд", Name = "Б" },
                new EBarrier { Id = 3, GroupName = null, Name = "Калитка" },
                new EBarrier { Id = 4, GroupName = "Въезд", Name = "А" },
            ]
        };

        // A null group sorts first, then groups by name, then names within a group: Id 3, then Id
        // 4 and Id 2 from the same group (А before Б), then Id 1.
        Assert.Equal([3, 4, 2, 1], address.GetCheckedBarriers().Select(b => b.Id));
        Assert.True(address.HasGroups);

        var plain = new Address { Barriers = [new EBarrier { Id = 5, Name = "Ворота" }] };
        // GetCheckedBarriers runs before HasGroups, as for the first address; with no group set,
        // HasGroups is false.
        plain.GetCheckedBarriers();
        Assert.False(plain.HasGroups);
    }
}
