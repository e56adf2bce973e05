using QuaneZa.Data;
using Xunit;

namespace QuaneZa.Tests;

public class SmokeTests
{
    [Fact]
    public void Database_opens() => Assert.True(File.Exists(DatabaseService.Instance.DatabasePath));
}
