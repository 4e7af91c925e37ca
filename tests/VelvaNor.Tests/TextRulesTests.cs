using VelvaNor.Common;
using Xunit;

namespace VelvaNor.Tests;

/// <summary>Names, phones, bay titles and back-to-back bookings.</summary>
public class TextRulesTests
{
    [Theory]
    [InlineData("Alex Morgan - Gmail", "Alex Morgan")]
    [InlineData("gmail Alex Gmailer", "Alex Gmailer")]
    [InlineData("Alex  Front   9", "Alex")]
    [InlineData("  ", "")]
    public void NameCleaner_StripsWholeWordsAnyCase(string name, string expected)
        => Assert.Equal(expected, NameCleaner.Strip(name, BayTitleMatcher.NameStripWords(" Gmail, outlook,,GMAIL ", "Front 9")));

    [Fact]
    public void NameCleaner_ParseWords_DropsBlanksAndCaseRepeats()
        => Assert.Equal(new[] { "Gmail", "outlook" }, NameCleaner.ParseWords(" Gmail, outlook,,GMAIL "));

    [Theory]
    [InlineData("1 (555) 123-4567", "(555) 123-4567", "5551234567")]
    [InlineData("+44 555 123 4567", "+44 555 123 4567", "5551234567")]
    [InlineData(" 12345 ", "12345", "12345")]
    public void PhoneHelper_DisplayAndNormalize(string phone, string display, string normalized)
    {
        Assert.Equal(display, PhoneHelper.Display(phone));
        Assert.Equal(normalized, PhoneHelper.Normalize(phone));
    }

    [Theory]
    [InlineData("Smith  -  Bay 2.", "Bay 2", true)]
    [InlineData("Smith bay   2", "Bay 2", true)]
    [InlineData("Smith Bay 12", "Bay 2", false)]
    [InlineData("Bay 2 Smith", "Bay 2", false)]
    [InlineData("", "Bay 2", false)]
    [InlineData("Anything", " ", true)]
    public void BayTitleMatcher_TheBayIsTheTitlesLastWords(string title, string bay, bool expected)
        => Assert.Equal(expected, BayTitleMatcher.IsForBay(title, bay));

    [Fact]
    public void ChainEnd_FollowsBackToBackEntriesOfTheSameCustomer()
    {
        var t = new DateTime(2026, 3, 1, 10, 0, 0);
        UpcomingEvent E(string id, int startMin, int endMin, string phone = "", string name = "", bool mine = true) => new()
        {
            GoogleEventId = id, StartTime = t.AddMinutes(startMin), EndTime = t.AddMinutes(endMin),
            AttendeePhone = phone, AttendeeName = name, Summary = name, IsMyBay = mine,
        };
        var current = E("a", 0, 60, "555-123-4567");
        var later = new[]
        {
            E("d", 181, 240, name: "Alex Morgan"),                  // 1 minute after c, by name
            E("c", 120, 180, "", "alex  morgan"),                   // no phone on c: the name decides
            E("b", 61, 120, "+1 555 123 4567", "Alex Morgan"),      // 1 minute late, same phone
            E("x", 240, 300, "555-123-4567", mine: false),          // another bay
            E("a", 60, 90, "555-123-4567"),                         // the same entry again
        };

        Assert.Equal(t.AddMinutes(240), BookingContinuation.ChainEnd(current, later));
        Assert.Equal(t.AddMinutes(60), BookingContinuation.ChainEnd(current, new[] { E("e", 63, 120, "555-123-4567") }));
        Assert.Equal(t.AddMinutes(60), BookingContinuation.ChainEnd(current, new[] { E("f", 60, 120, "555-999-0000", "Alex Morgan") }));
    }
}
