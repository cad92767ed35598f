/*
 * Checks that a tracked NotifyPropertyChanged model can undo its edits: after two changes, Reset
 * must bring back the first value, raise one notification for it and leave nothing tracked.
 */
using TorroRia.Sdk;

namespace TorroRia.Tests;

public class NotifyPropertyChangedTests
{
    private class Tracked : NotifyPropertyChanged
    {
        private string _name = "a";

        protected override bool IsTracked => true;

        public string Name
        {
            get => _name;
            set => OnPropertyChanged(ref _name, value);
        }
    }

    [Fact]
    public void Reset_RestoresTheFirstValueAndNotifies()
    {
        var model = new Tracked();
        var raised = new List<string>();
        model.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        model.Name = "b";
        model.Name = "c";
        Assert.True(model.IsTrack(nameof(Tracked.Name)));

        raised.Clear();
        model.Reset();
        Assert.Equal("a", model.Name);
        Assert.Equal([nameof(Tracked.Name)], raised);
        Assert.Equal(0, model.TrackedCount);

        raised.Clear();
        // Name already holds "a" after Reset, so setting "a" again is expected to raise no event.
        model.Name = "a";
        Assert.Empty(raised);
    }
}
