/*
 * Tests for OfflineSession, the saved sign-in used offline. The right password returns the saved
 * session, and wrong passwords are counted until the fifth locks the user out. A sign-in older
 * than seven days is refused.
 */
using PosDesk.Models;
using PosDesk.Services;

namespace PosDesk.Tests;

public class OfflineSessionTests
{
    /// <summary>
    /// Every saved session uses password "1234" and refresh token "rt".
    /// </summary>
    static OfflineSession Create(string name) =>
        OfflineSession.Create(name, "1234", new Session { User = new UserDto { Name = "كاشير" }, Privileges = new() }, "rt");

    [Fact]
    public void TrySignIn_with_the_right_password_gives_the_saved_session()
    {
        // The name is saved with spaces and capitals, but signing in uses the trimmed lowercase
        // form.
        Create(" Right.User ").Save();

        var (session, error) = OfflineSession.TrySignIn("right.user", "1234");
        Assert.Null(error);
        Assert.Equal(("rt", "كاشير"), (session!.RefreshToken, session.ToSession().User.Name));
        // A user with nothing saved gets no session.
        Assert.Null(OfflineSession.TrySignIn("never.here", "1234").session);
    }

    [Fact]
    public void Wrong_passwords_count_and_the_fifth_locks_out_even_the_right_one()
    {
        Create("lock.user").Save();
        for (var i = 0; i < 4; i++)
            Assert.Equal("كلمة المرور غير صحيحة", OfflineSession.TrySignIn("lock.user", "x").error);
        var counted = OfflineSession.Load("lock.user")!;
        // Four failures are counted and saved, but no lock is set yet.
        Assert.Equal((4, (DateTime?)null), (counted.Failures, counted.LockedUntilUtc));

        // The fifth wrong password sets the lock, so even "1234" is then refused with a
        // five-minute wait.
        OfflineSession.TrySignIn("lock.user", "x");
        var (session, error) = OfflineSession.TrySignIn("lock.user", "1234");
        Assert.Null(session);
        Assert.StartsWith("محاولات خاطئة كثيرة: حاول بعد 5 دقيقة", error);
    }

    [Fact]
    public void A_sign_in_older_than_seven_days_is_refused()
    {
        var old = Create("old.user");
        // The saved sign-in time is moved back eight days, past the seven-day limit the error
        // mentions.
        old.SignedInAtUtc = DateTime.UtcNow.AddDays(-8);
        old.Save();

        var (session, error) = OfflineSession.TrySignIn("old.user", "1234");
        Assert.Null(session);
        Assert.Contains("7 أيام", error);
    }
}
