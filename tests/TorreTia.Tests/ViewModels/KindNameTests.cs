using System.Reflection;
using TorreTia.App.ViewModels;

namespace TorreTia.Tests.ViewModels;

/// <summary>
/// History stores a line's kind by name (ActivityHistoryService) and the history windows filter
/// on "Chat", "System" and the like. The other names the code uses (Normal, Status, Private…)
/// share a kind's number, so every number must still print as the first name declared for it.
/// </summary>
public class KindNameTests
{
    [Theory]
    [InlineData(typeof(MessageKind))]
    [InlineData(typeof(BufferKind))]
    public void EveryKindPrintsAsTheFirstNameDeclaredForIt(Type kindType)
    {
        var first = new Dictionary<object, string>();
        foreach (var field in kindType.GetFields(BindingFlags.Public | BindingFlags.Static))
            first.TryAdd(field.GetValue(null)!, field.Name);

        foreach (var (value, name) in first)
            Assert.Equal(name, value.ToString());
        Assert.True(Enum.GetNames(kindType).Length > first.Count);
    }
}
