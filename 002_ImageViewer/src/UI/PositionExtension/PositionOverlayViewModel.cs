/*
 * Backs the position context menu of one image display: when the menu opens, it converts the
 * pointer to stage coordinates, picks a stored position to update, and enables or disables the two
 * commands. The chosen coordinates and position name are kept until the next opening, and the
 * commands use them to add a stage position or to move an existing one there.
 */
using System;
using System.Windows;
using ImageViewer.Models.Settings;
using SoftwareCommon.Models.Math;
using SoftwareCommon.UI.Core;
using StageXYZ.Services.Devices;

namespace ImageViewer.UI.PositionExtension
{
    public class PositionOverlayViewModel : BaseViewModel
    {
        /// <summary>
        /// Positions farther than this from the pointer are not offered for update; the label gives
        /// the distance in μm.
        /// </summary>
        const double MaxPositionUpdateDistance = 500.0;

        readonly ImageDisplayViewModel _imageDisplay;

        readonly StageXYZDevice _stageXYZDevice;


        Vector3D? _mouseStageCoords;
        string _positionToUpdate;
        double _positionDistance;

        public ViewModelCommand AddNewPositionCommand, UpdatePositionCommand;

        public PositionOverlayViewModel(ImageDisplayViewModel imageDisplay, StageXYZDevice stageXYZDevice)
        {
            _imageDisplay = imageDisplay;
            _stageXYZDevice = stageXYZDevice;

            AddNewPositionCommand = new(AddNewPosition);
            UpdatePositionCommand = new(UpdatePosition);
        }



        public string UpdatePositionLabel => _positionToUpdate != null ?
            $"Update '{_positionToUpdate}'" + (_positionDistance == 0 ? "" : $" ({_positionDistance:#.0} μm away)") : "Update position";



        public void PrepareCommands(Point? mousePosition)
        {
            Tuple<double, double> point = null;

            if (mousePosition.HasValue)
                point = new Tuple<double, double>(mousePosition.Value.X, mousePosition.Value.Y);

            // A missing pointer position is passed on as null; a null result means no stage
            // coordinates, which disables both commands below.
            _mouseStageCoords = _imageDisplay.ImageCoordsToStageCoords(point);

            if (!_mouseStageCoords.HasValue)
            {
                AddNewPositionCommand.Disable(null);
                UpdatePositionCommand.Disable(null);
                _positionToUpdate = null;
                OnPropertyChanged(nameof(UpdatePositionLabel));
                return;
            }


            AddNewPositionCommand.Enable(null);

            // Reset so a position taken from the image metadata gives no distance suffix and
            // passes the distance check.
            _positionDistance = 0;
            // The position stored with the image takes precedence; otherwise the nearest stage
            // position to the pointer in X and Y is used, and its distance is returned.
            if (_imageDisplay.Metadata?.Position != null)
                _positionToUpdate = _imageDisplay.Metadata.Position;
            else
                _positionToUpdate = _stageXYZDevice.GetClosestPosition(_mouseStageCoords.Value.X, _mouseStageCoords.Value.Y, out _positionDistance);

            // The nearest position is dropped if it is more than 500 away, which makes the label
            // read "Update position" and disables the command.
            if (_positionDistance > MaxPositionUpdateDistance)
                _positionToUpdate = null;

            OnPropertyChanged(nameof(UpdatePositionLabel));

            UpdatePositionCommand.SetEnable(_positionToUpdate != null, null);
        }



        void AddNewPosition()
        {
            // The guards repeat the checks from PrepareCommands, so a command run without valid
            // coordinates does nothing.
            if (!_mouseStageCoords.HasValue) return;

            // The new position uses all three coordinates from the conversion, including Z.
            _stageXYZDevice.AddNewPosition(_mouseStageCoords.Value.X, _mouseStageCoords.Value.Y, _mouseStageCoords.Value.Z);
        }

        void UpdatePosition()
        {
            if (!_mouseStageCoords.HasValue) return;
            if (_positionToUpdate == null) return;

            _stageXYZDevice.UpdatePosition(_positionToUpdate, _mouseStageCoords.Value.X, _mouseStageCoords.Value.Y, _mouseStageCoords.Value.Z);
        }
    }
}
