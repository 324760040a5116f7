using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using MicroscopeCommon.Models.Commands;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Settings.UserSettings;

namespace StageXYZ.Services.Devices.Models.Commands 
{
    internal class ForgetCurrentPositionCommand : BaseCommand<StageXYZDevice>
    {
        /// <summary>
        /// This command has no failure path of its own; it always answers with a null error.
        /// </summary>
        public override IResponse Apply(StageXYZDevice source, CancellationToken ct)
        {
            source.ForgetCurrentPosition();
            return new BaseResponse();
        }
    }

    internal class GetCoordinatesCommand : BaseCommand<StageXYZDevice>
    {
        public override IResponse Apply(StageXYZDevice source, CancellationToken ct)
        {
            var positionX = source.CurrentPositionX;
            var positionY = source.CurrentPositionY;
            var positionZ = source.CurrentPositionZ;
            // All three axes must be known. If any one is missing, the whole request fails rather
            // than returning a partial position.
            if (!positionX.HasValue || !positionY.HasValue || !positionZ.HasValue)
                return new GetCoordinatesResponse("Current coordinates are not available.");

            // This is the success path: the error message is null and all three axis values are
            // present.
            return new GetCoordinatesResponse
            {
                Coordinates = (Vector3D)(positionX.Value, positionY.Value, positionZ.Value)
            };
        }
    }

    internal record GetCoordinatesResponse : BaseResponse
    {
        /// <summary>
        /// This lets the error constructor build a response without an initializer. On an error,
        /// Coordinates is left at default, so callers must check the error before using it.
        /// </summary>
        [SetsRequiredMembers]
        public GetCoordinatesResponse(string? errorMessage = null) : base(errorMessage)
        {
            Coordinates = default;
        }

        /// <summary>
        /// The current coordinates, in micrometers.
        /// </summary>
        public required Vector3D Coordinates { get; init; }
    }
    
    internal class GetZStackCommand : BaseCommand<StageXYZDevice>
    {
        /// <summary>
        /// The z-stack name.
        /// </summary>
        public required string Name { get; init; }

        public override IResponse Apply(StageXYZDevice source, CancellationToken ct)
        {
            // GetItem returns null for an unknown name, which becomes an error response instead of
            // an exception.
            var zStack = source.ZStackSettings.GetItem(Name);
            if (zStack == null)
                return new BaseResponse($"Z-Stack settings '{Name}' does not exist.");

            // Name, Step and Planes are copied under the item's lock, so the response never mixes
            // values from before and after a concurrent edit.
            lock (zStack.ObjectLock)
                return new GetZStackResponse
                {
                    Name = zStack.Name,
                    Step = zStack.Step,
                    Planes = zStack.Planes
                };
        }
    }

    internal record GetZStackResponse : BaseResponse
    {
        /// <summary>
        /// The z-stack name.
        /// </summary>
        public required string Name { get; init; }
        
        /// <summary>
        /// Determines the interval between each plane, in micrometers.
        /// </summary>
        public required double Step { get; init; }

        /// <summary>
        /// The number of planes (focus levels) to be taken.
        /// </summary>
        public required int Planes { get; init; }
    }

    internal class GetZStackNamesCommand : BaseCommand<StageXYZDevice>
    {
        public override IResponse Apply(StageXYZDevice source, CancellationToken ct)
        {
            // The names are returned as an immutable list, so the caller cannot change the stored
            // set through this response.
            return new GetZStackNamesResponse { Names = source.ZStackSettings.Names };
        }
    }

    internal record GetZStackNamesResponse : BaseResponse
    {
        /// <summary>
        /// The z-stack settings names.
        /// </summary>
        public required IImmutableList<string> Names { get; init; }
    }

    internal class MoveCommand : BaseCommand<StageXYZDevice>
    {
        /// <summary>
        /// The name of the position settings.
        /// </summary>
        public required string Name { get; init; }
        
        /// <summary>
        /// If specified, the z-stack settings name.
        /// </summary>
        [DefaultValue(null)]
        public string? ZStackName { get; init; }
        
        /// <summary>
        /// If 'ZStack' is specified, the planes (focus levels) to be taken.
        /// </summary>
        [DefaultValue(null)]
        public int? Plane { get; init; }
        
        /// <summary>
        /// If specified, an additional offset to the position.
        /// </summary>
        [DefaultValue(null)]
        public Vector3D? Offset { get; init; }

        public override IResponse Apply(StageXYZDevice source, CancellationToken ct)
        {
            // Move returns an error message, or null on success. That value is passed straight
            // through as the response error.
            return new BaseResponse(source.Move(Name, ZStackName, Plane, Offset));
        }
    }
    
    internal class MoveToCommand : BaseCommand<StageXYZDevice>
    {
        /// <summary>
        /// The desired coordinates, in micrometers.
        /// </summary>
        public required Vector3D Coordinates { get; init; }

        /// <summary>
        /// The axes movement order.
        /// </summary>
        [DefaultValue("XYZ")]
        public string MoveOrder { get; init; } = "XYZ";

        public override IResponse Apply(StageXYZDevice source, CancellationToken ct)
        {
            // MoveOrder is passed to MoveTo as given; this command does not check its contents.
            return new BaseResponse(source.MoveTo(Coordinates, MoveOrder));
        }
    }

    internal class PositionGetCommand : BaseCommand<StageXYZDevice>
    {
        /// <summary>
        /// The position settings name.
        /// </summary>
        public required string Name { get; init; }

        public override IResponse Apply(StageXYZDevice source, CancellationToken ct)
        {
            var position = source.PositionSettings.GetItem(Name);
            if (position == null)
                return new BaseResponse($"Position settings '{Name}' does not exist.");

            // All fields are read inside one lock, so they form a single consistent snapshot of
            // the position.
            lock (position.ObjectLock)
                return new PositionGetResponse
                {
                    Name = position.Name,
                    PositionX = position.PositionX,
                    PositionY = position.PositionY,
                    PositionZ = position.PositionZ,
                    SkipPosition = position.SkipPosition
                };
        }
    }

    internal record PositionGetResponse : BaseResponse
    {
        /// <summary>
        /// The position settings name.
        /// </summary>
        public required string Name { get; init; }

        /// <summary>
        /// The X-axis position.
        /// </summary>
        public required double PositionX { get; init; }
        
        /// <summary>
        /// The Y-axis position.
        /// </summary>
        public required double PositionY { get; init; }
        
        /// <summary>
        /// The Z-axis position.
        /// </summary>
        public required double PositionZ { get; init; }
        
        /// <summary>
        /// If false (not skippable), user will not be able to skip the position.
        /// </summary>
        public required bool SkipPosition { get; init; }
    }

    internal class PositionNamesGetCommand : BaseCommand<StageXYZDevice>
    {
        public override IResponse Apply(StageXYZDevice source, CancellationToken ct)
        {
            return new PositionNamesGetResponse { Names = source.PositionSettings.Names };
        }
    }
    internal record PositionNamesGetResponse : BaseResponse
    {
        /// <summary>
        /// The position settings names.
        /// </summary>
        public required IImmutableList<string> Names { get; init; }
    }

    internal class PositionSetCommand : BaseCommand<StageXYZDevice>
    {
        /// <summary>
        /// The position settings name.
        /// </summary>
        public required string Name { get; init; }
        
        /// <summary>
        /// If specified, rename to the new name.
        /// </summary>
        [DefaultValue(null)]
        public string? NewName { get; init; }
        
        /// <summary>
        /// If specified, change the X-axis position. Unit in micrometer.
        /// </summary>
        [DefaultValue(null)]
        public double? PositionX { get; init; }
        
        /// <summary>
        /// If specified, change the Y-axis position. Unit in micrometer.
        /// </summary>
        [DefaultValue(null)]
        public double? PositionY { get; init; }
        
        /// <summary>
        /// If specified, change the Z-axis position. Unit in micrometer.
        /// </summary>
        [DefaultValue(null)]
        public double? PositionZ { get; init; }
        
        /// <summary>
        /// If specified to true (not skippable), user will not be able to skip the position.
        /// </summary>
        [DefaultValue(null)]
        public bool? SkipPosition { get; init; }

        /// <summary>
        /// Every check runs before anything is written. A rejected request leaves the stored
        /// position completely unchanged.
        /// </summary>
        public override IResponse Apply(StageXYZDevice source, CancellationToken ct)
        {
            var position = source.PositionSettings.GetItem(Name);
            if (position == null)
                return new BaseResponse($"Position settings '{Name}' does not exist.");

            string? error;
            if (NewName != null)
            {
                // The new name is checked against the existing names, with the current Name passed
                // alongside them.
                error = UserSettingsItem.ValidateName(source.PositionSettings.Names, Name, NewName);
                if (error != null)
                    return new BaseResponse(error);
            }

            // Each given axis is validated on its own. Axes left null are not checked and keep
            // their stored values.
            string? errorX = null;
            string? errorY = null;
            string? errorZ = null;
            if (PositionX.HasValue)
                errorX = source.ValidatePositionX(PositionX.Value);
            if (PositionY.HasValue)
                errorY = source.ValidatePositionY(PositionY.Value);
            if (PositionZ.HasValue)
                errorZ = source.ValidatePositionZ(PositionZ.Value);

            // Only the first failure is reported, in X, Y, Z order. For example, if both Y and Z
            // are out of range, only Y's message is returned.
            error = errorX ?? errorY ?? errorZ;
            if (error != null)
                return new BaseResponse(error);

            // All changes are made under one lock. A reader holding the same lock sees either none
            // or all of this update.
            lock (position.ObjectLock)
            {
                if (PositionX.HasValue)
                    position.PositionX = PositionX.Value;
                if (PositionY.HasValue)
                    position.PositionY = PositionY.Value;
                if (PositionZ.HasValue)
                    position.PositionZ = PositionZ.Value;
                // SkipPosition has no validation; any given value is stored.
                if (SkipPosition.HasValue)
                    position.SkipPosition = SkipPosition.Value;
                if (NewName != null)
                    position.Name = NewName;
            }

            // A null error signals success.
            return new BaseResponse();
        }
    }
}
