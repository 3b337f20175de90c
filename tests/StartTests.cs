using Xunit;

public class StartTests
{
    [Theory]
    [InlineData("setup", "AMD", "CPU_AMD_RM_NOT_INSTALLED")]
    [InlineData("status", "AMD", "CPU_AMD_RM_NOT_INSTALLED")]
    [InlineData("status", "IntelCore", "CPU_XTU_NOT_INSTALLED")]
    public void AnswersNotInstalledWithoutTheVendorTools(string operation, string family, string code)
    {
        var answer = Hook.Answer(operation, family);
        Assert.Equal(false, answer["ok"]);
        Assert.Equal(code, answer["code"]);
    }
}
