/*
 * Drives the z-stack and position editors held by the started StageXYZ component's view model. The
 * tests check validation, Save and Cancel, reloading from the model on Update, and adding,
 * renaming and removing through the list box commands against the device's settings lists.
 */
using StageXYZ;

namespace MicroscopeControl.Tests;

/// <summary>
/// The stage's preset editors (StageXYZViewModel's list boxes, as the started component builds
/// them) over the SoftwareCommon edition and list-box view models.
/// </summary>
public class EditionViewModelTests
{
    [Fact]
    public void ZStackEditIsValidatedSavedAndCancelled()
    {
        using var microscope = TestMicroscope.Start(typeof(StageXYZComponent));
        var item = microscope.Get<StageXYZComponent>().ViewModel.ZStackSettingsListBox.Items.GetItem("Z1")!;

        // Edits are text, so an unparsable value is accepted as input and reported as a validation
        // error.
        item.StepEdit = "abc";
        Assert.NotEmpty(item.GetErrors(nameof(item.StepEdit)));
        Assert.False(item.SaveCommand.CanExecute(null));
        // Calling Save directly, past the disabled command, still changes nothing while an error
        // remains, so the model keeps its step of 1.0.
        item.Save();
        Assert.Equal(1.0, item.Model.Step);

        item.StepEdit = "2.5";
        Assert.True(item.SaveCommand.CanExecute(null));
        item.SaveCommand.Execute(null);
        Assert.Equal(2.5, item.Model.Step);

        item.PlanesEdit = "7";
        Assert.True(item.IsModified);
        // Cancel reloads the edit text from the model, so planes go back to 10 and the item is no
        // longer modified.
        item.Cancel();
        Assert.Equal("10", item.PlanesEdit);
        Assert.False(item.IsModified);
        Assert.Equal(10, item.Model.Planes);
    }

    [Fact]
    public void ModelChangeReloadsEditionUnlessModified()
    {
        using var microscope = TestMicroscope.Start(typeof(StageXYZComponent));
        var viewModel = microscope.Get<StageXYZComponent>().ViewModel;
        var item = viewModel.ZStackSettingsListBox.Items.GetItem("Z1")!;

        item.Model.Planes = 20;
        // Update reloads unmodified editors from their models, so the edit text follows the new
        // value 20.
        viewModel.Update();
        Assert.Equal("20", item.PlanesEdit);

        // An edit in progress is kept when the model changes again.
        item.StepEdit = "3";
        item.Model.Planes = 30;
        viewModel.Update();
        // While StepEdit holds an unsaved edit, Update leaves every edit field alone, so
        // PlanesEdit stays at 20 although the model says 30.
        Assert.Equal("20", item.PlanesEdit);
        Assert.Equal("3", item.StepEdit);
    }

    [Fact]
    public void ZStackListAddsRenamesAndRemovesPresets()
    {
        using var microscope = TestMicroscope.Start(typeof(StageXYZComponent));
        var component = microscope.Get<StageXYZComponent>();
        var listBox = component.ViewModel.ZStackSettingsListBox;

        // AddCommand adds a preset to the device's list and selects it, which is how the test gets
        // hold of the new item.
        listBox.AddCommand.Execute(null);
        var added = listBox.SelectedItem!;
        Assert.Equal(["Z1", added.Name], component.Device.ZStackSettings.Names);

        added.NameEdit = "Z1";
        // Z1 is already taken, so the duplicate name blocks saving, and a direct Save keeps the
        // old name.
        Assert.False(added.SaveCommand.CanExecute(null));
        added.Save();
        Assert.NotEqual("Z1", added.Model.Name);

        added.NameEdit = "Fine";
        added.SaveCommand.Execute(null);
        // The rename is checked after Update, so both the device list and the item's Name show
        // Fine.
        component.ViewModel.Update();
        Assert.Equal(["Z1", "Fine"], component.Device.ZStackSettings.Names);
        Assert.Equal("Fine", added.Name);

        // RemoveCommand removes the selected item, which is still the renamed preset.
        listBox.RemoveCommand.Execute(null);
        Assert.Equal(["Z1"], component.Device.ZStackSettings.Names);
        Assert.Equal("Z1", Assert.Single(listBox.Items).Name);
    }

    [Fact]
    public void InvalidChildEditorBlocksPositionSave()
    {
        using var microscope = TestMicroscope.Start(typeof(StageXYZComponent));
        var position = microscope.Get<StageXYZComponent>().ViewModel.PositionSettingsListBox.Items.GetItem("P1")!;

        // Flipping SkipPosition gives the position a pending edit, which shows whether the save
        // went through.
        position.SkipPositionEdit = !position.Model.SkipPosition;
        position.CenterXYZEditor.PositionXEditText = "999999";
        // A child editor's error is reported under the editor's property name on the parent.
        Assert.Equal(["Center XYZ is invalid."], position.GetErrors(nameof(position.CenterXYZEditor)).Cast<string>());
        position.Save();
        // While the child editor is invalid, Save applies none of the position's edits, so
        // SkipPosition keeps its old value.
        Assert.NotEqual(position.SkipPositionEdit, position.Model.SkipPosition);

        position.CenterXYZEditor.PositionXEditText = "250";
        position.Save();
        // With the child valid again, one Save applies both the flipped flag and the new X of 250.
        Assert.Equal(position.SkipPositionEdit, position.Model.SkipPosition);
        Assert.Equal(250.0, position.Model.PositionX);
    }
}
