/*
 * Presents the four scanner base offsets of a photomanipulation component as display strings. They
 * are rebuilt from the model's BaseOffsetsInternal each time the base class reports a model
 * change. PhotomanipulationName is fixed at construction as the label followed by the name in
 * parentheses.
 */
using Photomanipulation.Models;
using SoftwareCommon.UI.Core;

namespace Photomanipulation.UI.BaseOffsetsWindow
{
    public class BaseOffsetsViewModel : BaseEditionViewModel<PhotomanipulationComponent>
    {
        public BaseOffsetsViewModel(PhotomanipulationComponent photomanipulationComponent) : base(
            photomanipulationComponent)
        {
            PhotomanipulationName =
                photomanipulationComponent.Label + " (" + photomanipulationComponent.Name + ")";
        }

        public string PhotomanipulationName { get; }

        private string _scanner1Offset;
        private string _scanner2Offset;
        private string _scanner3Offset;
        private string _scanner4Offset;

        public string Scanner1Offset
        {
            get => _scanner1Offset;
            set
            {
                // Equal text returns early, so SetProperty runs only on an actual change.
                if (_scanner1Offset == value) return;
                SetProperty(nameof(Scanner1Offset), ref _scanner1Offset, value);
            }
        }

        public string Scanner2Offset
        {
            get => _scanner2Offset;
            set
            {
                if (_scanner2Offset == value) return;
                SetProperty(nameof(Scanner2Offset), ref _scanner2Offset, value);
            }
        }

        public string Scanner3Offset
        {
            get => _scanner3Offset;
            set
            {
                if (_scanner3Offset == value) return;
                SetProperty(nameof(Scanner3Offset), ref _scanner3Offset, value);
            }
        }

        public string Scanner4Offset
        {
            get => _scanner4Offset;
            set
            {
                if (_scanner4Offset == value) return;
                SetProperty(nameof(Scanner4Offset), ref _scanner4Offset, value);
            }
        }

        /// <summary>
        /// Runs when the base class reports a new model and refreshes all four strings together.
        /// </summary>
        protected override void OnModelChanged()
        {
            base.OnModelChanged();
            BaseOffsets model = Model.BaseOffsetsInternal;
            // The custom format keeps up to four decimals and appends a literal V, so 1.5 shows as
            // "1.5V" and 2 as "2V". These strings are only written here and never parsed back.
            Scanner1Offset = model.Scanner1Offset.ToString("0.####V");
            Scanner2Offset = model.Scanner2Offset.ToString("0.####V");
            Scanner3Offset = model.Scanner3Offset.ToString("0.####V");
            Scanner4Offset = model.Scanner4Offset.ToString("0.####V");
        }
    }
}
