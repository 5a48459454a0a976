using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Audio;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Logging;
using Halfling.Scene2D;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Simulation.Cameras
{
	internal partial class BaseViewController : SceneComponent, IDisposable
	{

		#region Properties

		protected readonly IViewControllerScene _scene;

		/// <summary>
		/// The base class and subclasses should share common rules.
		/// </summary>
		public CameraRules Rules { get; }


		/// <summary>
		/// The Frame of Reference this <see cref="BaseViewController"/> is currently 
		/// tracking. <see langword="null"/> if not attached to any frame of reference.
		/// </summary>
		public IFrameOfReference FrameOfReference { get; private set; }


		/// <summary>
		/// The location of the camera in Frame of Reference coordinates. Equivalent to the 
		/// node's local Location.
		/// </summary>
		public Vector2 FRLocation
		{
			get => _frLocation;
			set 
			{ 
				// The clamped value is what gets stored and compared, so setting an out-of-range
				// location that clamps to the current one changes nothing.
				value = ClampFRLocation(value); 
				if (!value.Equals(ref _frLocation))
				{
					_frLocation = value;
					// While this flag is set, the node transform handlers skip their work, so FR
					// values are not recomputed from the node and the target zoom is not reset.
					_isSettingNodeTransform = true;
					if (FrameOfReference != null)
					{
						Node.WorldLocation = FrameOfReference.TransformPointToWorld(_frLocation);
					}
					else
					{
						Node.WorldLocation = _frLocation;
					}
					_isSettingNodeTransform = false;
				}
			}
		}
		private Vector2 _frLocation;


		/// <summary>
		/// The location of the camera in Selection Rect Frame of Reference coordinates. A few things
		/// use this instead of FRLocation.
		/// </summary>
		public Vector2 SelectionRectFRLocation
		{
			get
			{
				Vector2 mouseLoc = FRLocation;
				if (FrameOfReference?.SelectionRectFrameOfReference is IFrameOfReference selectionRectFrameOfReference)
				{
					// transform to World, then to selection fr
					Vector2 worldLoc = FrameOfReference.TransformPointToWorld(mouseLoc);
					mouseLoc = FrameOfReference.SelectionRectFrameOfReference.TransformPointFromWorld(worldLoc);
				}
				return mouseLoc;
			}
		
		}

		/// <summary>
		/// The Frame of reference, in world coordinates.
		/// </summary>
		public Direction FrameOfReferenceRotation => FrameOfReference?.Rotation ?? Direction.Zero;



		/// <summary>
		/// The Frame of Rotation this <see cref="BaseViewController"/> is currently 
		/// tracking. <see langword="null"/> if not attached to any frame of rotation.
		/// </summary>
		public IFrameOfRotation FrameOfRotation { get; private set; }


		/// <summary>
		/// The Direction of the camera in Frame of Rotation coordinates. Equivalent to
		/// the node's local Rotation.
		/// </summary>
		public Direction FRRotation
		{
			get => _frRotation;
			set 
			{ 
				if (!value.Equals(_frRotation))
				{
					_frRotation = value;
					_isSettingNodeTransform = true;
					if (FrameOfRotation != null)
					{
						Node.WorldRotation = FrameOfRotation.WorldRotation + _frRotation;

					}
					else
					{
						Node.WorldRotation = _frRotation;
					}
					_isSettingNodeTransform = false;
				}
			}
		}
		private Direction _frRotation;



		/// <summary>
		/// The Target Direction of the camera in Frame of Rotation coordinates. This is the 
		/// direction FRRotation is heading for as it follows this FrameOfRotation.
		/// </summary>
		public Direction FRTargetRotation
		{
			get; set;
		}

		#region Zoom
		

		/// <summary>
		/// The zoom of the camera in Frame of Reference coordinates, as a scale factor. Equivalent 
		/// to the node's local UniformScale.
		/// </summary>
		public float FRZoomScale
		{
			get => _frZoomScale;
			set
			{
				if (float.IsNaN(value))
					throw new ArgumentException("Setting FRZoomScale to NaN.");

				if (!value.Equals(_frZoomScale))
				{
					_frZoomScale = value;
					_isSettingNodeTransform = true;
					if (FrameOfReference != null)
					{
						Node.WorldUniformScale = FrameOfReference.TransformScaleToWorld(_frZoomScale); ;
					}
					else
					{
						Node.WorldUniformScale = _frZoomScale;
					}
					_isSettingNodeTransform = false;
				}
			}
		}
		private float _frZoomScale = 1f;


		/// <summary>
		/// The Target zoom of the camera in Frame of Reference coordinates, as a scale factor.
		/// </summary>
		public float FRTargetZoomScale
		{
			get => p_frTargetZoomScale;
			set
			{
				if (float.IsNaN(value))
					throw new ArgumentException("Setting FRZoomScale to NaN.");

				p_frTargetZoomScale = value;
			}
		}
		private float p_frTargetZoomScale = 1f;



		
		/// <summary>
		/// The minimum zoom of the camera in Frame of Reference coordinates, as a scale factor.
		/// </summary>
		public float FRMinZoomScale
			=> TransformWorldScaleToFrame(Rules.MinScale);


		/// <summary>
		/// The maximum zoom of the camera in Frame of Reference coordinates, as a scale factor.
		/// </summary>
		public float FRMaxZoomScale
			=> TransformWorldScaleToFrame(Rules.MaxScale);
		#endregion



		/// <summary>
		/// The current mouse position of the camera in Frame of Reference coordinates.
		/// </summary>
		public Vector2 FRMouseLoc => TransformWorldPointToFrame(_scene.WorldMouseLoc);


		/// <summary>
		/// The targets, if any, that the camera is focusing on, tracking, or orbiting around.
		/// </summary>
		public Dictionary<IFocusTarget, bool>.KeyCollection FocusTargets => _focusTargets.Keys;

		private readonly Dictionary<IFocusTarget, bool> _focusTargets = new();

		#endregion



		#region Lifecycle

		/// <summary>
		/// Creates a new <see cref="BaseViewController"/>.
		/// </summary>
		/// <param name="scene">The <see cref="IViewControllerScene"/> this 
		/// <see cref="BaseViewController"/> is being attached to.</param>
		/// <param name="rules">The <see cref="CameraRules"/> this <see cref="BaseViewController"/> 
		/// should use as its base rules.</param>
		/// <exception cref="ArgumentNullException"></exception>
		public BaseViewController(IViewControllerScene scene, CameraRules rules)
		{
			if (scene == null)
				throw new ArgumentNullException(nameof(scene));
			if (rules == null)
				throw new ArgumentNullException(nameof(rules));

			_scene = scene;
			Rules = rules;
			UpdateBucket = 1;
		}
		
		
		public virtual void Dispose()
		{
			_zoomSoundInstance?.Stop();
			_zoomSoundInstance = null;
		}
		#endregion


		#region Framing

		public event EventHandler<EventArgs> FocusChanged;


		public event EventHandler<ValueChangedEventArgs<IFrameOfReference>> FrameOfReferenceChanged;


		/// <summary>
		/// Sets the <see cref="FrameOfReference"/> this <see cref="BaseViewController"/> 
		/// is focusing on.
		/// </summary>
		/// <param name="frameOfReference">The <see cref="IFrameOfReference"/> to focus on, 
		/// or <see langword="null"/> to not focus on any <see cref="IFrameOfReference"/>.</param>
		public void SetFrameOfReference(IFrameOfReference frameOfReference, bool keepWorldLocation = true)
		{
			
			if (!ReferenceEquals(frameOfReference, FrameOfReference))
			{
				float worldScaleOld = TransformFrameScaleToWorld(FRTargetZoomScale);

				if (FrameOfReference != null)
				{
					// Handlers are removed from the old frame before the property is replaced, so
					// a frame left behind never moves this camera again.
					FrameOfReference.WorldTransformChanged -= OnFrameWorldTransformChanged;

					if (FrameOfReference is Ship oldship)
					{
						oldship.StructureContiguity.ShipSplit -= OnFrameOfReferenceShipSplit;
					}
				}

				IFrameOfReference prevFrameOfReference = FrameOfReference;
				FrameOfReference = frameOfReference;
				if (FrameOfReference != null)
				{
					// Significance is recorded when the frame is attached; Update only breaks the
					// frame when this flips from significant to not significant, never on a frame
					// that was already not significant.
					_frameOfReferenceWasSignificant = FrameOfReference.IsSignificant;
					FrameOfReference.WorldTransformChanged += OnFrameWorldTransformChanged;

					if (FrameOfReference is Ship newShip)
					{
						newShip.StructureContiguity.ShipSplit += OnFrameOfReferenceShipSplit;
					}
				}

				if (keepWorldLocation)
				{
					// The backing fields are written directly, not through the setters, so the
					// node keeps its world transform and only the frame-relative values are
					// recomputed.
					_frLocation = TransformWorldPointToFrame(Node.WorldLocation);
					_frZoomScale = TransformWorldScaleToFrame(Node.WorldUniformScale);

					// The target zoom is converted from the world scale saved before the swap, so
					// an in-progress zoom keeps heading for the same on-screen size.
					FRTargetZoomScale = TransformWorldScaleToFrame(worldScaleOld);
				}
				else
				{
					// The flag stops OnNodeWorldTransformChanged from overwriting the
					// frame-relative fields while the node is moved to match them.
					_isSettingNodeTransform = true;
					Node.WorldLocation = TransformFramePointToWorld(_frLocation);
					Node.WorldUniformScale = TransformFrameScaleToWorld(_frZoomScale);
					_isSettingNodeTransform = false;
				}

				FrameOfReferenceChanged?.Invoke(this, new ValueChangedEventArgs<IFrameOfReference>(prevFrameOfReference, FrameOfReference));
			}
		}


		public event EventHandler<ValueChangedEventArgs<IFrameOfRotation>> FrameOfRotationChanged;


		/// <summary>
		/// Sets the <see cref="FrameOfRotation"/> this <see cref="BaseViewController"/> 
		/// is focusing on.
		/// </summary>
		/// <param name="frameOfRotation">The <see cref="IFrameOfRotation"/> to focus on, 
		/// or <see langword="null"/> to not focus on any <see cref="IFrameOfRotation"/>.</param>
		public void SetFrameOfRotation(IFrameOfRotation frameOfRotation, bool keepWorldRotation = true, bool resetTargetRotation = false)
		{
			if (!ReferenceEquals(frameOfRotation, FrameOfRotation))
			{
				// Captured before the frame of rotation changes so the target rotation keeps its
				// world-space meaning unless resetTargetRotation asks for zero.
				Direction worldRotationOld = TransformFrameDirectionToWorld(FRTargetRotation);

				if (FrameOfRotation != null)
				{
					FrameOfRotation.WorldRotationChanged -= OnFrameWorldRotationChanged;

					if (FrameOfRotation is Ship oldship)
					{
						oldship.StructureContiguity.ShipSplit -= OnFrameOfRotationShipSplit;
					}
				}

				IFrameOfRotation prevFrameOfRotation = FrameOfRotation;
				FrameOfRotation = frameOfRotation;
                if (FrameOfRotation != null)
				{
					_frameOfRotationWasSignificant = FrameOfRotation.IsSignificant;
					FrameOfRotation.WorldRotationChanged += OnFrameWorldRotationChanged;

					if (FrameOfRotation is Ship newShip)
					{
						newShip.StructureContiguity.ShipSplit += OnFrameOfRotationShipSplit;
					}
				}

				if (keepWorldRotation)
				{
					// The backing field is written directly so the node's world rotation stays put
					// and only the frame-relative angle changes.
					_frRotation = TransformWorldDirectionToFrame(Node.WorldRotation);
					FRTargetRotation = resetTargetRotation ? Direction.Zero : TransformWorldDirectionToFrame(worldRotationOld);
				}
				else
				{
					_isSettingNodeTransform = true;
					Node.WorldRotation = TransformFrameDirectionToWorld(_frRotation);
					_isSettingNodeTransform = false;
					if (resetTargetRotation)
					{
						FRTargetRotation = Direction.Zero;
					}
				}

				FrameOfRotationChanged?.Invoke(this, new ValueChangedEventArgs<IFrameOfRotation>(prevFrameOfRotation, FrameOfRotation));
			}
		}



		/// <summary>
		/// Orbits the camera around an <see cref="IFocusTarget"/>. 
		/// </summary>
		/// <param name="targets">The targets the camera should orbit around.</param>
		/// <param name="append">Whether to keep focusing on other targets, or discard them. Default is <see langword="false"/>.</param>
		/// <exception cref="ArgumentNullException"></exception>
		public void FocusOn(IEnumerable<IFocusTarget> targets, bool append = false, bool playSound = false, bool clearFrameOfReference = false, bool clearFrameOfRotation = false)
		{
			if (targets == null)
				throw new ArgumentNullException(nameof(targets));

			if (!append)
			{
				ClearFocus();
			}
			foreach (IFocusTarget target in targets)
			{
				// Duplicates and targets not in the scene are skipped; each added target stores
				// its significance at the time it was added.
				if (!_focusTargets.ContainsKey(target) && target.ExistsInScene(RootNode))
				{
					_focusTargets.Add(target, target.IsSignificant);
					if (target is Ship ship)
					{
						// Each ship gets one split handler per time it is added to focus;
						// ClearFocus and OnFocusedShipSplit remove it again.
						ship.StructureContiguity.ShipSplit += OnFocusedShipSplit;
					}
				}
			}
			
			if (clearFrameOfReference)
			{
				SetFrameOfReference(null);
			}
			if (clearFrameOfRotation)
			{
				SetFrameOfRotation(null);
			}
			if (playSound)
			{
				App.Audio.Play(GameApp.Rules.Simulation.SimGui.ShipFocusSound, AudioGroups.Interface);
			}

			// A multi-target focus never cancels on arrival.
			_cancelOnArrival = false;
			FocusChanged?.Invoke(this, EventArgs.Empty);
		}


		/// <summary>
		/// Orbits the camera around an <see cref="IFocusTarget"/>. 
		/// </summary>
		/// <param name="target">The target the camera should orbit around.</param>
		/// <param name="append">Whether to other targets, if any, or clear them. Default is <see langword="false"/>.</param>
		/// <exception cref="ArgumentNullException"></exception>
		public void FocusOn(IFocusTarget target, bool append = false, bool playSound = false, bool cancelOnArrival = false, bool setFrameOfReference = false, bool setFrameOfRotation = false, bool zeroFRRotation = false, bool clearFrameOfReference = false, bool clearFrameOfRotation = false)
		{
			if (target == null)
				throw new ArgumentNullException(nameof(target));

			// Returns before ClearFocus, so a target that is not in the scene leaves the existing
			// focus untouched.
			if (!target.ExistsInScene(RootNode))
				return;

			if (!append)
			{
				ClearFocus();
			}
			if (!_focusTargets.ContainsKey(target))
			{
				_focusTargets.Add(target, target.IsSignificant);
				if (target is Ship ship)
				{
					ship.StructureContiguity.ShipSplit += OnFocusedShipSplit;
				}
			}

			if (setFrameOfReference)
			{
				// The cast requires the target to also be a frame of reference when
				// setFrameOfReference is true; otherwise it throws.
				IFrameOfReference frameOfReference = (IFrameOfReference)target;
				SetFrameOfReference(frameOfReference);

			}
			else if (clearFrameOfReference)
			{
				SetFrameOfReference(null);
			}
			if (setFrameOfRotation)
			{
				IFrameOfRotation frameOfRotation = (IFrameOfRotation)target;
				// Keeps the world rotation and resets the target to zero; zeroFRRotation then
				// replaces that with the frame's own zero rotation.
				SetFrameOfRotation(frameOfRotation, true, true);
				if (zeroFRRotation)
				{
					FRTargetRotation = frameOfRotation.FRZeroRotation;
				}
			}
			else if (clearFrameOfRotation)
			{
				SetFrameOfRotation(null);
			}
			if (playSound)
			{
				App.Audio.Play(GameApp.Rules.Simulation.SimGui.ShipFocusSound, AudioGroups.Interface);
			}

			_cancelOnArrival = cancelOnArrival;
			FocusChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Stops orbiting the camera around any <see cref="IFocusTarget"/>.
		/// </summary>
		public void ClearFocus(bool clearFramesOfReferenceAndRotation = false)
		{
			// FocusChanged is raised only when there was something to clear.
			if (_focusTargets.Count > 0)
			{
				// Split handlers are removed before the dictionary is cleared, since the keys are
				// needed to find the ships.
				foreach (IFocusTarget target in _focusTargets.Keys)
				{
					if (target is Ship ship)
					{
						ship.StructureContiguity.ShipSplit -= OnFocusedShipSplit;
					}
				}
				_focusTargets.Clear();
				_cancelOnArrival = false;
				FocusChanged?.Invoke(this, EventArgs.Empty);
			}
			if (clearFramesOfReferenceAndRotation)
			{
				SetFrameOfReference(null);
				SetFrameOfRotation(null);
			}
		}

		/// <summary>
		/// Checks if the camera is focusing on an <see cref="IFocusTarget"/>.
		/// </summary>
		/// <param name="target">The <see cref="IFocusTarget"/> to check.</param>
		/// <exception cref="ArgumentNullException"></exception>
		public bool IsFocusedOn(IFocusTarget target, bool only)
		{
			if (target == null)
				throw new ArgumentNullException(nameof(target));

			if (only)
			{
				// True only when the target is the single focus target.
				return _focusTargets.Count == 1 && _focusTargets.Keys.Contains(target);
			}
			else
			{
				return _focusTargets.Keys.Contains(target);
			}
		}

		/// <summary>
		/// Checks if the camera is focusing on a ship or any of its parts.
		/// </summary>
		/// <param name="ship">The <see cref="Ship"/> to check.</param>
		/// <param name="only">Whether every focus target must be the ship or one of its parts.</param>
		public bool IsFocusedOnShipOrParts(Ship ship, bool only)
		{
			if (_focusTargets.Count == 0)
				return false;

			if (only)
			{
				foreach (IFocusTarget target in _focusTargets.Keys)
				{
					// A part counts as belonging to the ship when its Ship is the same instance.
					if (!ReferenceEquals(target, ship) && !(target is Part part && ReferenceEquals(part.Ship, ship)))
						return false;
				}
				return true;
			}
			else
			{
				foreach (IFocusTarget target in _focusTargets.Keys)
				{
					if (ReferenceEquals(target, ship) || (target is Part part && ReferenceEquals(part.Ship, ship)))
						return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Checks if the camera is focusing on all <see cref="IFocusTarget"/>s in a collection.
		/// </summary>
		/// <param name="targets">The <see cref="ICollection{IFocusTarget}"/> to check.</param>
		/// <returns><see langword="true"/> if the camera is focused on all of the given 
		/// <see cref="IFocusTarget"/>s. <see langword="false"/> otherwise.</returns>
		/// <exception cref="ArgumentNullException"></exception>
		public bool IsFocusedOn(ICollection<IFocusTarget> targets, bool only)
		{
			if (targets == null)
				throw new ArgumentNullException(nameof(targets));

			// With only, the counts must match and every given target must be focused; the check
			// does not look for duplicates in the given collection.
			if (only && _focusTargets.Count != targets.Count)
				return false;

			foreach (IFocusTarget target in targets)
			{
				if (!_focusTargets.ContainsKey(target))
					return false;
			}
			return true;
		}
		#endregion

		#region Frame Transforms

		/// <summary>
		/// Transforms a position in world coordinates to a position in the current camera frame.
		/// </summary>
		/// <param name="point">The point in world coordinates.</param>
		/// <returns>The corresponding point in frame coordinates.</returns>
		public Vector2 TransformWorldPointToFrame(Vector2 point)
		{
			if (FrameOfReference != null)
			{
				return FrameOfReference.TransformPointFromWorld(point);
			}
			else
			{
				return point;
			}
		}

		/// <summary>
		/// Transforms a position in the current camera frame to a position in world coordinates.
		/// </summary>
		/// <param name="point">The point in frame coordinates.</param>
		/// <returns>The corresponding point in world coordinates.</returns>
		public Vector2 TransformFramePointToWorld(Vector2 point)
		{
			if (FrameOfReference != null)
			{
				return FrameOfReference.TransformPointToWorld(point);
			}
			else
			{
				return point;
			}	
		}

		#region Unused Transforms
		/// <summary>
		/// Transforms an offset (localized position) in world coordinates to an offset in the 
		/// current camera frame.
		/// </summary>
		/// <param name="point">The offset in world coordinates.</param>
		/// <returns>The corresponding offset in frame coordinates.</returns>
		public Vector2 TransformWorldOffsetToFrame(Vector2 offset)
		{
			if (FrameOfReference != null)
			{
				return FrameOfReference.TransformOffsetFromWorld(offset);
			}
			else
			{
				return offset;
			}
		}

		/// <summary>
		/// Transforms an offset (localized position) in the current camera frame to an offset in 
		/// world coordinates.
		/// </summary>
		/// <param name="point">The offset in frame coordinates.</param>
		/// <returns>The corresponding offset in world coordinates.</returns>
		public Vector2 TransformFrameOffsetToWorld(Vector2 offset)
		{
			if (FrameOfReference != null)
			{
				return FrameOfReference.TransformOffsetToWorld(offset);
			}
			else
			{
				return offset;
			}
		}

		/// <summary>
		/// Transforms a shape in world coordinates to a shape in the current camera frame.
		/// </summary>
		/// <typeparam name="T">The <see cref="IShape"/> type of the shape.</typeparam>
		/// <param name="shape">The shape in world coordinates.</param>
		/// <returns>The corresponding shape in frame coordinates.</returns>
		public T TransformWorldShapeToFrame<T>(T shape)
			where T : IShape
		{
			if (FrameOfReference != null)
			{
				return FrameOfReference.TransformShapeFromWorld<T>(shape);
			}
			else
			{
				return shape;
			}
		}

		/// <summary>
		/// Transforms a shape in the current camera frame to a shape in world coordinates.
		/// </summary>
		/// <typeparam name="T">The <see cref="IShape"/> type of the shape.</typeparam>
		/// <param name="shape">The shape in frame coordinates.</param>
		/// <returns>The corresponding shape in world coordinates.</returns>
		public T TransformFrameShapeToWorld<T>(T shape)
			where T : IShape
		{
			if (FrameOfReference != null)
			{
				return FrameOfReference.TransformShapeToWorld<T>(shape);
			}
			else
			{
				return shape;
			}
		}
		#endregion

		/// <summary>
		/// Transforms a rotation in world coordinates to a rotation in the current camera frame.
		/// </summary>
		/// <param name="d">The direction in world coordinates.</param>
		/// <returns>The corresponding rotation in frame coordinates.</returns>
		public Direction TransformWorldDirectionToFrame(Direction d)
		{
			if (FrameOfRotation != null)
			{
				// Frame rotation is a plain angle offset, so this and
				// TransformFrameDirectionToWorld are exact inverses.
				return d - FrameOfRotation.WorldRotation;
			}
			else
			{
				return d;
			}
		}

		/// <summary>
		/// Transforms a rotation in the current camera frame to a rotation in world coordinates.
		/// </summary>
		/// <param name="d">The direction in frame coordinates.</param>
		/// <returns>The corresponding rotation in world coordinates.</returns>
		public Direction TransformFrameDirectionToWorld(Direction d)
		{
			if (FrameOfRotation != null)
			{
				return FrameOfRotation.WorldRotation + d;
			}
			else
			{
				return d;
			}
		}
		/// <summary>
		/// Transforms a zoom scale factor in world coordinates to a scale factor in the current 
		/// camera frame.
		/// </summary>
		/// <param name="zoomScale">The zoom scale in world coordinates.</param>
		/// <returns>The corresponding scale factor in frame coordinates.</returns>
		public float TransformWorldScaleToFrame(float zoomScale)
		{
			if (FrameOfReference != null)
			{
				return FrameOfReference.TransformScaleFromWorld(zoomScale);
			}
			else
			{
				return zoomScale;
			}
		}

		/// <summary>
		/// Transforms a zoom scale factor in the current camera frame to a scale 
		/// factor in world coordinates.
		/// </summary>
		/// <param name="zoomScale">The zoom scale in frame coordinates.</param>
		/// <returns>The corresponding scale factor in world coordinates.</returns>
		public float TransformFrameScaleToWorld(float zoomScale)
		{
			if (FrameOfReference != null)
			{
				return FrameOfReference.TransformScaleToWorld(zoomScale);
			}
			else
			{
				return zoomScale;
			}
		}
		#endregion

		public void UpdateZoomSound()
		{
			// A null or stopped instance means there is nothing to shape, and the previous zoom is
			// not updated in that case.
			if (_zoomSoundInstance == null || _zoomSoundInstance.IsStopped)
			{
				// sound is not configured for this camera
				return;
			}


			if (App.Director.PeekState() == _scene.Game)
			{
				float curZoom = FRZoomScale;
				// The square root of the zoom change since the last call; the first call has no
				// previous value and gives 0. Example: zoom 4.00 to 4.09 gives sqrt(0.09) = 0.3.
				float zoomDelta = Mathx.Sqrt(Mathx.Abs(curZoom - (_prevZoomForZoomSound ?? curZoom)));
				
				// Pitch rises slowly with zoom. Example: zoom 1 gives exactly SpeedRange.Max, zoom
				// 1024 gives twice that.
				_zoomSoundInstance.Speed = Rules.ZoomClickSound.SpeedRange.Max * Mathx.Pow(curZoom, 0.1f);
				try
				{
					// Volume grows with zoom change per second, is normalised by the squared wheel
					// zoom speed, divided by the playback speed, clamped to 0..1 and then scaled
					// by the scene volume.
					_zoomSoundInstance.Volume = _scene.ZoomSoundVolume * Mathx.Clamp01(Rules.ZoomClickSound.VolumeRange.Max 
						* (zoomDelta / App.Clock.DeltaTime 
						/ Rules.MouseWheelZoomSpeed.Squared()) / _zoomSoundInstance.Speed);
				}
				catch
				{
					// The inputs are logged and the exception rethrown, so the failure still
					// surfaces with the values that produced it.
					Logger.Log($"_scene.ZoomSoundVolume: {_scene.ZoomSoundVolume}");
					Logger.Log($"{nameof(zoomDelta)}: {zoomDelta}");
					Logger.Log($"{nameof(curZoom)}: {curZoom}");
					Logger.Log($"{nameof(_prevZoomForZoomSound)}: {_prevZoomForZoomSound}");
					Logger.Log($"{nameof(App.Clock.DeltaTime)}: {App.Clock.DeltaTime}");
					Logger.Log($"{nameof(_zoomSoundInstance.Speed)}: {_zoomSoundInstance.Speed}");
					throw;
				}
			}
			else
			{
				// When another state sits above the game, the loop is silenced rather than
				// stopped, so it can resume when the game is back on top.
				_zoomSoundInstance.Speed = 0;
				_zoomSoundInstance.Volume = 0;
			}
			
			// Stored after shaping so the next call measures the change across exactly one call.
			_prevZoomForZoomSound = FRZoomScale;
		}


		#region ZoomTo

		/// <returns>Whether the camera had to zoom out to fit the diameter</returns>
		public bool ZoomOutToFit(Vector2 size, bool instant = false)
		{
			float fitScale = GetZoomToFitFRScale(size);
			// A larger scale shows more, so this only acts when the current target would not fit
			// the size.
			if (fitScale > FRTargetZoomScale)
			{
				// The fit scale is compared unclamped but stored clamped, so the method can return
				// true even when the limits stop a full fit.
				FRTargetZoomScale = Mathx.Clamp(fitScale, FRMinZoomScale, FRMaxZoomScale);
				if (instant)
				{
					FRZoomScale = FRTargetZoomScale;
				}
				return true;
			}
			return false;
		}

		public bool ZoomInToFit(Vector2 size, bool instant = false)
		{
			float fitScale = GetZoomToFitFRScale(size);
			// Only acts when the fit scale is smaller than the current target, so it never zooms
			// out.
			if (fitScale < FRTargetZoomScale)
			{
				FRTargetZoomScale = Mathx.Clamp(fitScale, FRMinZoomScale, FRMaxZoomScale);
				if (instant)
				{
					FRZoomScale = FRTargetZoomScale;
				}
				return true;
			}
			return false;
		}

		public void ZoomToFit(Vector2 size, bool instant = false)
		{
			float fitScale = GetZoomToFitFRScale(size);
			
			FRTargetZoomScale = Mathx.Clamp(fitScale, FRMinZoomScale, FRMaxZoomScale);
			if (instant)
			{
				FRZoomScale = FRTargetZoomScale;
			}
		}

		public float GetZoomToFitFRScale(float diameter)
			=> GetZoomToFitFRScale(new Vector2(diameter));

		public float GetZoomToFitFRScale(Vector2 size)
		{
			RotRect worldViewRect = _scene.Game != null ? _scene.Game.Gui.GetWorldViewRect(_scene.Viewport) : _scene.Viewport.GetWorldViewRect();

			// Dividing the view size by the node scale gives the view size at scale 1; the larger
			// axis ratio is used so the whole size fits. Example: size 200x100, view 1000x500 at
			// scale 2 gives 500x250, ratios 0.4 and 0.4, so 0.4.
			float zoomScale = Mathx.Max(size.Y / (worldViewRect.Size.Y / this.Node.WorldUniformScale), size.X / (worldViewRect.Size.X / this.Node.WorldUniformScale));
			return TransformWorldScaleToFrame(zoomScale);
		}
		#endregion

		protected override void Update(SceneRoot root)
		{
			#region Frame Transforming
			if (FrameOfReference != null)
			{
				// A frame that left the scene is dropped regardless of AllowBreakFrameOfReference.
				if (!FrameOfReference.ExistsInScene(RootNode))
				{
					SetFrameOfReference(null);
				}
				else if (AllowBreakFrameOfReference())
				{
					if (_frameOfReferenceWasSignificant && !FrameOfReference.IsSignificant)
					{
						SetFrameOfReference(null);
					}
					else if (FrameOfReference.ShouldCancel(this))
					{
						SetFrameOfReference(null);
					}
				}
			}
			
			if (FrameOfRotation != null)
			{
				if (!FrameOfRotation.ExistsInScene(RootNode))
				{
					SetFrameOfRotation(null);
				}
				else if (AllowBreakFrameOfRotation())
				{
					if (_frameOfRotationWasSignificant && !FrameOfRotation.IsSignificant)
					{
						SetFrameOfRotation(null);
					}
					else if (FrameOfRotation.ShouldCancel(this))
					{
						SetFrameOfRotation(null);
					}
				}
				
			}
			#endregion

			// Runs after the frame checks so tracking uses the frames that survive this update.
			TrackFocusTargets();
			TrackTargetRotation();
			TrackTargetZoom();
		}

		/// <summary>
		/// Override to prevent breaking <see cref="FrameOfReference"/> based on its <see cref="IFrameOfReference.IsSignificant"/> status
		/// </summary>
		protected virtual bool AllowBreakFrameOfReference() => true;

		/// <summary>
		/// Override to prevent breaking <see cref="FrameOfRotation"/> based on its <see cref="IFrameOfRotation.IsSignificant"/> status
		/// </summary>
		protected virtual bool AllowBreakFrameOfRotation() => true;

		#region Private methods

		private bool _frameOfReferenceWasSignificant = false;
		private bool _frameOfRotationWasSignificant = false;

		private void TrackTargetRotation()
		{
			// it's a little weird to have a smoothDamp on the angle factor, but
			float dampAngleFactor = Mathx.SmoothDamp(App.Clock.DeltaTime, Rules.FollowFactor);

			// Each update covers a damped fraction of the remaining angle, so the rotation eases
			// toward the target rather than turning at a fixed rate.
			Angle angleToMove = (Angle)(FRRotation.AngularDistanceTo(FRTargetRotation) * dampAngleFactor);
			FRRotation = FRRotation.RotateToward(FRTargetRotation, angleToMove);
		}

		bool _cancelOnArrival = false;

		protected override void OnComponentActivated()
		{
			// Target and current zoom start equal so activation does not trigger a zoom animation.
			_frZoomScale = TransformWorldScaleToFrame(Node.UniformScale);
			FRTargetZoomScale = _frZoomScale;


			if (_scene.Game != null)
			{
				// The click sound loops for the whole time the component is active;
				// UpdateZoomSound shapes it through speed and volume instead of starting new
				// sounds.
				_zoomSoundInstance = App.Audio.Play(Rules.ZoomClickSound.Sounds?[0], AudioGroups.Interface, 0,
					Rules.ZoomClickSound.SpeedRange.Max, loop: true);
			}
			


			Node.LocalTransformChanged += OnNodeLocalTransformChanged;
			Node.WorldTransformChanged += OnNodeWorldTransformChanged;
			// Called once by hand to seed the frame-relative fields from the node's current
			// transform.
			OnNodeWorldTransformChanged(null, null);
		}

		protected override void OnComponentDeactivated()
		{
			if (_scene.Game != null)
			{
				// Matches activation, which only starts the sound when a game is present.
				_zoomSoundInstance.Stop();
				_zoomSoundInstance = null;
			}

			Node.LocalTransformChanged -= OnNodeLocalTransformChanged;
			Node.WorldTransformChanged -= OnNodeWorldTransformChanged;
		}

		private bool _isSettingNodeTransform;

		private void OnNodeLocalTransformChanged(object sender, EventArgs e)
		{
			// Any node transform change not made by this controller snaps the target zoom to the
			// current zoom, so the zoom tracking does not pull it back.
			if (!_isSettingNodeTransform)
				FRTargetZoomScale = FRZoomScale;
		}

		private void OnNodeWorldTransformChanged(object sender, EventArgs e)
		{
			// External moves of the node are folded back into the frame-relative fields so the
			// next frame follow keeps the node where it was put.
			if (!_isSettingNodeTransform)
			{
				_frLocation = TransformWorldPointToFrame(Node.WorldLocation);
				_frRotation = TransformWorldDirectionToFrame(Node.WorldRotation);
				_frZoomScale = TransformWorldScaleToFrame(Node.WorldUniformScale);
			}
		}

		private void OnFrameWorldTransformChanged(object sender, EventArgs e)
		{
			_isSettingNodeTransform = true;
			try
			{
				// Reapplies the stored frame-relative location and zoom so the camera moves and
				// scales with the frame.
				Node.WorldLocation = TransformFramePointToWorld(_frLocation);
				Node.WorldUniformScale = TransformFrameScaleToWorld(_frZoomScale);
			}
			catch
			{
				// Logs the frame and stored values, then rethrows the exception.
				Logger.Log("_frLocation: " + _frLocation);
				Logger.Log("_frZoomScale: " + _frZoomScale);
				Logger.Log("FrameOfReference: " + FrameOfReference);
				Logger.Log("FrameOfReference Type: " + FrameOfReference?.GetType());
				if (FrameOfReference is Halfling.Scene2D.SceneNode sceneFrame)
				{
					Logger.Log("FrameOfReference.Location: " + sceneFrame.Location);
					Logger.Log("FrameOfReference.WorldLocation: " + sceneFrame.WorldLocation);
					Logger.Log("FrameOfReference.Rotation: " + sceneFrame.Rotation);
					Logger.Log("FrameOfReference.WorldRotation: " + sceneFrame.WorldRotation);
					Logger.Log("FrameOfReference.Scale: " + sceneFrame.Scale);
					Logger.Log("FrameOfReference.WorldScale: " + sceneFrame.WorldScale);
				}
				
				throw;
			}
			_isSettingNodeTransform = false;
		}

		private void OnFrameWorldRotationChanged(object sender, EventArgs e)
		{
			_isSettingNodeTransform = true;
			// Reapplies the stored frame-relative angle so the camera turns with the frame.
			Node.WorldRotation = TransformFrameDirectionToWorld(_frRotation);
			_isSettingNodeTransform = false;
		}

		private void OnFrameOfReferenceShipSplit(Ship oldShip, Ship newShip)
		{
			if (ShouldTransferFocus(oldShip, newShip))
			{
				SetFrameOfReference(newShip);
			}
		}
		private void OnFrameOfRotationShipSplit(Ship oldShip, Ship newShip)
		{
			if (ShouldTransferFocus(oldShip, newShip))
			{
				SetFrameOfRotation(newShip);
			}
		}

		private void OnFocusedShipSplit(Ship oldShip, Ship newShip)
		{
			if (ShouldTransferFocus(oldShip, newShip))
			{
				// The old ship is removed and unsubscribed before the new one is added and
				// subscribed, so each tracked ship has exactly one split handler.
				_focusTargets.Remove(oldShip);
				oldShip.StructureContiguity.ShipSplit -= OnFocusedShipSplit;
				// The stored flag records the new ship's significance at the moment of transfer,
				// as in FocusOn.
				_focusTargets.Add(newShip, newShip.IsSignificant);
				newShip.StructureContiguity.ShipSplit += OnFocusedShipSplit;

				FocusChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Focus moves only when the old ship is no longer significant and the new piece is
		/// significant or heavier; a significant old ship always keeps focus.
		/// </summary>
		private static bool ShouldTransferFocus(Ship oldShip, Ship newShip)
			=> !oldShip.IsSignificant && (newShip.IsSignificant || newShip.Parts.Mass > oldShip.Parts.Mass);

		#endregion


		protected virtual Vector2 GetFocusTargetWorldOffset()
		{
			return Vector2.Zero;
		}

		private float? _prevZoomForZoomSound;
		private SoundInstance _zoomSoundInstance;
	}
}
