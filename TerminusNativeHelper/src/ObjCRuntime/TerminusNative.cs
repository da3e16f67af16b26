/*
 * Connects native Objective-C objects to managed types and binds one native video view class along
 * with four native-sized enums. The registrar gives each managed type an id. LookupType and
 * LookupTypeId translate between ids and types and must use the same numbering.
 * RegisterWrapperTypes pairs three interfaces with their wrapper classes, and the two Construct
 * methods build a managed instance for a native handle, choosing the type by exact handle match.
 * RTCMTLVideoView sends each message either straight to its own handle or to the superclass. A
 * flag set in every constructor decides which path is used.
 */
using System;
using System.ComponentModel;
using Foundation;
using ObjCRuntime;
using UIKit;
using CoreGraphics;

namespace ObjCRuntime
{
	public sealed partial class __Registrar__ : IManagedRegistrar
	{
		/// <summary>
		/// Passes symbol and id unchanged to LookupUnmanagedFunctionImpl and returns its result.
		/// Because this is an explicit interface implementation, callers can reach it only through
		/// an IManagedRegistrar reference.
		/// </summary>
		nint IManagedRegistrar.LookupUnmanagedFunction (string symbol, int id)
		{
			return LookupUnmanagedFunctionImpl (symbol, id);
		}

		/// <summary>
		/// Maps ids 0 to 27 to managed types. This numbering must match LookupTypeId exactly: id 12
		/// gives RTCPeerConnection here, and that type's handle gives back 12 there. An id outside
		/// 0–27 returns an empty default handle and does not throw.
		/// </summary>
		RuntimeTypeHandle IManagedRegistrar.LookupType (uint id)
		{
			switch (id) {
				// Interfaces also get ids (0, 18 and 20), even though ConstructNSObject never
				// builds them directly.
				case 0: return typeof (global::Terminus.NativeHelper.IRTCPeerConnectionDelegate).TypeHandle;
				case 1: return typeof (global::Terminus.NativeHelper.RTCPeerConnectionDelegate).TypeHandle;
				case 2: return typeof (global::Terminus.NativeHelper.RTCAudioSession).TypeHandle;
				case 3: return typeof (global::Terminus.NativeHelper.RTCAudioSource).TypeHandle;
				case 4: return typeof (global::Terminus.NativeHelper.RTCMediaStreamTrack).TypeHandle;
				case 5: return typeof (global::Terminus.NativeHelper.RTCAudioTrack).TypeHandle;
				case 6: return typeof (global::Terminus.NativeHelper.RTCCameraVideoCapturer).TypeHandle;
				case 7: return typeof (global::Terminus.NativeHelper.RTCConfiguration).TypeHandle;
				case 8: return typeof (global::Terminus.NativeHelper.RTCIceCandidate).TypeHandle;
				case 9: return typeof (global::Terminus.NativeHelper.RTCIceServer).TypeHandle;
				case 10: return typeof (global::Terminus.NativeHelper.RTCMediaConstraints).TypeHandle;
				case 11: return typeof (global::Terminus.NativeHelper.RTCMediaStream).TypeHandle;
				case 12: return typeof (global::Terminus.NativeHelper.RTCPeerConnection).TypeHandle;
				case 13: return typeof (global::Terminus.NativeHelper.RTCPeerConnectionFactory).TypeHandle;
				case 14: return typeof (global::Terminus.NativeHelper.RTCRtpReceiver).TypeHandle;
				case 15: return typeof (global::Terminus.NativeHelper.RTCRtpSender).TypeHandle;
				case 16: return typeof (global::Terminus.NativeHelper.RTCSessionDescription).TypeHandle;
				case 17: return typeof (global::Terminus.NativeHelper.RTCStatisticsReport).TypeHandle;
				case 18: return typeof (global::Terminus.NativeHelper.IRTCVideoCapturerDelegate).TypeHandle;
				case 19: return typeof (global::Terminus.NativeHelper.RTCVideoCapturerDelegate).TypeHandle;
				case 20: return typeof (global::Terminus.NativeHelper.IRTCVideoRenderer).TypeHandle;
				case 21: return typeof (global::Terminus.NativeHelper.RTCVideoSource).TypeHandle;
				case 22: return typeof (global::Terminus.NativeHelper.RTCVideoTrack).TypeHandle;
				// The nested appearance type has its own id (23), which comes just before its
				// outer view class (24).
				case 23: return typeof (global::Terminus.NativeHelper.RTCMTLVideoView.RTCMTLVideoViewAppearance).TypeHandle;
				case 24: return typeof (global::Terminus.NativeHelper.RTCMTLVideoView).TypeHandle;
				case 25: return typeof (global::Terminus.NativeHelper.RTCPeerConnectionDelegateWrapper).TypeHandle;
				case 26: return typeof (global::Terminus.NativeHelper.RTCVideoCapturerDelegateWrapper).TypeHandle;
				case 27: return typeof (global::Terminus.NativeHelper.RTCVideoRendererWrapper).TypeHandle;
				default: return default (RuntimeTypeHandle);
			}
		}

		/// <summary>
		/// Tests each known handle in turn with exact Equals and returns the first match. A
		/// subclass of a listed type does not match its base, so for example an unlisted subclass
		/// of RTCAudioTrack gets no id.
		/// </summary>
		uint IManagedRegistrar.LookupTypeId (RuntimeTypeHandle handle)
		{
			if (handle.Equals (typeof (global::Terminus.NativeHelper.IRTCPeerConnectionDelegate).TypeHandle)) return 0;
			if (handle.Equals (typeof (global::Terminus.NativeHelper.RTCPeerConnectionDelegate).TypeHandle)) return 1;
			if (handle.Equals (typeof (global::Terminus.NativeHelper.RTCAudioSession).TypeHandle)) return 2;
			if (handle.Equals (typeof (global::Terminus.NativeHelper.RTCAudioSource).TypeHandle)) return 3;
			if (handle.Equals (typeof (global::Terminus.NativeHelper.RTCMediaStreamTrack).TypeHandle)) return 4;
			if (handle.Equals (typeof (global::Terminus.NativeHelper.RTCAudioTrack).TypeHandle)) return 5;
			if (handle.Equals (typeof (global::Terminus.NativeHelper.RTCCameraVideoCapturer).TypeHandle)) return 6;
			if (handle.Equals (typeof (global::Terminus.NativeHelper.RTCConfiguration).TypeHandle)) return 7;
			if (handle.Equals (typeof (global::Terminus.NativeHelper.RTCIceCandidate).TypeHandle)) return 8;
			if (handle.Equals (typeof (global::Terminus.NativeHelper.RTCIceServer).TypeHandle)) return 9;
			if (handle.Equals (typeof (global::Terminus.NativeHelper.RTCMediaConstraints).TypeHandle)) return 10;
			if (handle.Equals (typeof (global::Terminus.NativeHelper.RTCMediaStream).TypeHandle)) return 11;
			if (handle.Equals (typeof (global::Terminus.NativeHelper.RTCPeerConnection).TypeHandle)) return 12;
			if (handle.Equals (typeof (global::Terminus.NativeHelper.RTCPeerConnectionFactory).TypeHandle)) return 13;
			if (handle.Equals (typeof (global::Terminus.NativeHelper.RTCRtpReceiver).TypeHandle)) return 14;
			if (handle.Equals (typeof (global::Terminus.NativeHelper.RTCRtpSender).TypeHandle)) return 15;
			if (handle.Equals (typeof (global::Terminus.NativeHelper.RTCSessionDescription).TypeHandle)) return 16;
			if (handle.Equals (typeof (global::Terminus.NativeHelper.RTCStatisticsReport).TypeHandle)) return 17;
			if (handle.Equals (typeof (global::Terminus.NativeHelper.IRTCVideoCapturerDelegate).TypeHandle)) return 18;
			if (handle.Equals (typeof (global::Terminus.NativeHelper.RTCVideoCapturerDelegate).TypeHandle)) return 19;
			if (handle.Equals (typeof (global::Terminus.NativeHelper.IRTCVideoRenderer).TypeHandle)) return 20;
			if (handle.Equals (typeof (global::Terminus.NativeHelper.RTCVideoSource).TypeHandle)) return 21;
			if (handle.Equals (typeof (global::Terminus.NativeHelper.RTCVideoTrack).TypeHandle)) return 22;
			if (handle.Equals (typeof (global::Terminus.NativeHelper.RTCMTLVideoView.RTCMTLVideoViewAppearance).TypeHandle)) return 23;
			if (handle.Equals (typeof (global::Terminus.NativeHelper.RTCMTLVideoView).TypeHandle)) return 24;
			if (handle.Equals (typeof (global::Terminus.NativeHelper.RTCPeerConnectionDelegateWrapper).TypeHandle)) return 25;
			if (handle.Equals (typeof (global::Terminus.NativeHelper.RTCVideoCapturerDelegateWrapper).TypeHandle)) return 26;
			if (handle.Equals (typeof (global::Terminus.NativeHelper.RTCVideoRendererWrapper).TypeHandle)) return 27;
			// Signals that the type is unknown: unchecked((uint)-1) is 4294967295, the largest
			// uint, which no real id reaches.
			return unchecked((uint) -1);
		}

		/// <summary>
		/// Adds three entries that map an interface to the wrapper class built for it.
		/// Dictionary.Add throws if a key is already present, so running this twice on the same
		/// dictionary fails on the first pair.
		/// </summary>
		void IManagedRegistrar.RegisterWrapperTypes (global::System.Collections.Generic.Dictionary<RuntimeTypeHandle, RuntimeTypeHandle> type)
		{
			type.Add (typeof (global::Terminus.NativeHelper.IRTCPeerConnectionDelegate).TypeHandle, typeof (global::Terminus.NativeHelper.RTCPeerConnectionDelegateWrapper).TypeHandle);
			type.Add (typeof (global::Terminus.NativeHelper.IRTCVideoCapturerDelegate).TypeHandle, typeof (global::Terminus.NativeHelper.RTCVideoCapturerDelegateWrapper).TypeHandle);
			type.Add (typeof (global::Terminus.NativeHelper.IRTCVideoRenderer).TypeHandle, typeof (global::Terminus.NativeHelper.RTCVideoRendererWrapper).TypeHandle);
		}

		/// <summary>
		/// Builds the managed class for a native handle when the class has a handle-taking
		/// constructor. The checks are not in id order, but each test is an exact match, so
		/// RTCMediaStreamTrack being checked after RTCAudioTrack changes nothing. Interfaces and
		/// wrapper types are not covered and fall through to null.
		/// </summary>
		INativeObject IManagedRegistrar.ConstructNSObject (RuntimeTypeHandle typeHandle, NativeHandle nativeHandle)
		{
			if (typeHandle.Equals (typeof (global::Terminus.NativeHelper.RTCAudioSession).TypeHandle)) return new global::Terminus.NativeHelper.RTCAudioSession (nativeHandle);
			if (typeHandle.Equals (typeof (global::Terminus.NativeHelper.RTCAudioSource).TypeHandle)) return new global::Terminus.NativeHelper.RTCAudioSource (nativeHandle);
			if (typeHandle.Equals (typeof (global::Terminus.NativeHelper.RTCAudioTrack).TypeHandle)) return new global::Terminus.NativeHelper.RTCAudioTrack (nativeHandle);
			if (typeHandle.Equals (typeof (global::Terminus.NativeHelper.RTCCameraVideoCapturer).TypeHandle)) return new global::Terminus.NativeHelper.RTCCameraVideoCapturer (nativeHandle);
			if (typeHandle.Equals (typeof (global::Terminus.NativeHelper.RTCConfiguration).TypeHandle)) return new global::Terminus.NativeHelper.RTCConfiguration (nativeHandle);
			if (typeHandle.Equals (typeof (global::Terminus.NativeHelper.RTCIceCandidate).TypeHandle)) return new global::Terminus.NativeHelper.RTCIceCandidate (nativeHandle);
			if (typeHandle.Equals (typeof (global::Terminus.NativeHelper.RTCIceServer).TypeHandle)) return new global::Terminus.NativeHelper.RTCIceServer (nativeHandle);
			if (typeHandle.Equals (typeof (global::Terminus.NativeHelper.RTCMediaConstraints).TypeHandle)) return new global::Terminus.NativeHelper.RTCMediaConstraints (nativeHandle);
			if (typeHandle.Equals (typeof (global::Terminus.NativeHelper.RTCMediaStream).TypeHandle)) return new global::Terminus.NativeHelper.RTCMediaStream (nativeHandle);
			if (typeHandle.Equals (typeof (global::Terminus.NativeHelper.RTCMediaStreamTrack).TypeHandle)) return new global::Terminus.NativeHelper.RTCMediaStreamTrack (nativeHandle);
			if (typeHandle.Equals (typeof (global::Terminus.NativeHelper.RTCPeerConnection).TypeHandle)) return new global::Terminus.NativeHelper.RTCPeerConnection (nativeHandle);
			if (typeHandle.Equals (typeof (global::Terminus.NativeHelper.RTCPeerConnectionFactory).TypeHandle)) return new global::Terminus.NativeHelper.RTCPeerConnectionFactory (nativeHandle);
			if (typeHandle.Equals (typeof (global::Terminus.NativeHelper.RTCRtpReceiver).TypeHandle)) return new global::Terminus.NativeHelper.RTCRtpReceiver (nativeHandle);
			if (typeHandle.Equals (typeof (global::Terminus.NativeHelper.RTCRtpSender).TypeHandle)) return new global::Terminus.NativeHelper.RTCRtpSender (nativeHandle);
			if (typeHandle.Equals (typeof (global::Terminus.NativeHelper.RTCSessionDescription).TypeHandle)) return new global::Terminus.NativeHelper.RTCSessionDescription (nativeHandle);
			if (typeHandle.Equals (typeof (global::Terminus.NativeHelper.RTCStatisticsReport).TypeHandle)) return new global::Terminus.NativeHelper.RTCStatisticsReport (nativeHandle);
			if (typeHandle.Equals (typeof (global::Terminus.NativeHelper.RTCVideoSource).TypeHandle)) return new global::Terminus.NativeHelper.RTCVideoSource (nativeHandle);
			if (typeHandle.Equals (typeof (global::Terminus.NativeHelper.RTCVideoTrack).TypeHandle)) return new global::Terminus.NativeHelper.RTCVideoTrack (nativeHandle);
			if (typeHandle.Equals (typeof (global::Terminus.NativeHelper.RTCMTLVideoView.RTCMTLVideoViewAppearance).TypeHandle)) return new global::Terminus.NativeHelper.RTCMTLVideoView.RTCMTLVideoViewAppearance (nativeHandle);
			if (typeHandle.Equals (typeof (global::Terminus.NativeHelper.RTCMTLVideoView).TypeHandle)) return new global::Terminus.NativeHelper.RTCMTLVideoView (nativeHandle);
			if (typeHandle.Equals (typeof (global::Terminus.NativeHelper.RTCPeerConnectionDelegate).TypeHandle)) return new global::Terminus.NativeHelper.RTCPeerConnectionDelegate (nativeHandle);
			if (typeHandle.Equals (typeof (global::Terminus.NativeHelper.RTCVideoCapturerDelegate).TypeHandle)) return new global::Terminus.NativeHelper.RTCVideoCapturerDelegate (nativeHandle);
			return null;
		}

		/// <summary>
		/// Builds the wrapper types that RegisterWrapperTypes lists and passes owns on unchanged.
		/// Any other type returns null, so ConstructNSObject and this method never build the same
		/// type.
		/// </summary>
		INativeObject IManagedRegistrar.ConstructINativeObject (RuntimeTypeHandle typeHandle, NativeHandle nativeHandle, bool owns)
		{
			if (typeHandle.Equals (typeof (global::Terminus.NativeHelper.RTCPeerConnectionDelegateWrapper).TypeHandle)) return new global::Terminus.NativeHelper.RTCPeerConnectionDelegateWrapper (nativeHandle, owns);
			if (typeHandle.Equals (typeof (global::Terminus.NativeHelper.RTCVideoCapturerDelegateWrapper).TypeHandle)) return new global::Terminus.NativeHelper.RTCVideoCapturerDelegateWrapper (nativeHandle, owns);
			if (typeHandle.Equals (typeof (global::Terminus.NativeHelper.RTCVideoRendererWrapper).TypeHandle)) return new global::Terminus.NativeHelper.RTCVideoRendererWrapper (nativeHandle, owns);
			return null;
		}
	}
}

namespace Terminus.NativeHelper
{
	/// <summary>
	/// [Native] with a long backing type makes each value native-word sized. Members count up from
	/// New = 0, so Closed is 6 and Count is 7.
	/// </summary>
	[Native]
	public enum RTCIceConnectionState : long
	{
		New,
		Checking,
		Connected,
		Completed,
		Failed,
		Disconnected,
		Closed,
		Count
	}

	/// <summary>
	/// Values count up from New = 0 to Complete = 2.
	/// </summary>
	[Native]
	public enum RTCIceGatheringState : long
	{
		New,
		Gathering,
		Complete
	}

	/// <summary>
	/// Values count up from Offer = 0 to Rollback = 3, and this order has to match the native
	/// values.
	/// </summary>
	[Native]
	public enum RTCSessionDescriptionType : long
	{
		Offer,
		PrAnswer,
		Answer,
		Rollback
	}

	/// <summary>
	/// Values count up from Stable = 0 to Closed = 5.
	/// </summary>
	[Native]
	public enum RTCSignalingState : long
	{
		Stable,
		HaveLocalOffer,
		HaveLocalPrAnswer,
		HaveRemoteOffer,
		HaveRemotePrAnswer,
		Closed
	}

	/// <summary>
	/// Binds the existing native class named "RTCMTLVideoView". Code that expects an
	/// IRTCVideoRenderer can be given this view.
	/// </summary>
	[Register ("RTCMTLVideoView", true)]
	public class RTCMTLVideoView : UIView, IRTCVideoRenderer {
		/// <summary>
		/// Returns the cached class_ptr, so no lookup by name happens on each call.
		/// </summary>
		public override ObjCRuntime.NativeHandle ClassHandle {
			get {
				return class_ptr;
			}
		}

		/// <summary>
		/// Passing NSObjectFlag.Empty to the base skips base allocation, so only this constructor
		/// creates the native object. It does so by sending "init" and passing the result to
		/// InitializeHandle. A subclass declared in another assembly sends the message through
		/// SuperHandle instead, so the bound class's own init runs.
		/// </summary>
		[BindingImpl (BindingImplOptions.GeneratedCode | BindingImplOptions.Optimizable)]
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		[Export ("init")]
		public RTCMTLVideoView () : base (NSObjectFlag.Empty)
		{
			// A plain RTCMTLVideoView lives in the binding assembly and gets true here. A subclass
			// declared in an app assembly gets false, and from then on every message uses the
			// msgSendSuper path.
			IsDirectBinding = GetType ().Assembly == global::ApiDefinition.Messaging.this_assembly;
			if (IsDirectBinding) {
				InitializeHandle (global::ApiDefinition.Messaging.IntPtr_objc_msgSend (this.Handle, global::ObjCRuntime.Selector.GetHandle ("init")), "init");
			} else {
				InitializeHandle (global::ApiDefinition.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, global::ObjCRuntime.Selector.GetHandle ("init")), "init");
			}
		}

		/// <summary>
		/// Follows the same direct or super pattern as the parameterless constructor and passes
		/// coder.Handle as the argument. If coder is null, reading coder.Handle throws before any
		/// message is sent.
		/// </summary>
		[BindingImpl (BindingImplOptions.GeneratedCode | BindingImplOptions.Optimizable)]
		[DesignatedInitializer]
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		[Export ("initWithCoder:")]
		public RTCMTLVideoView (global::Foundation.NSCoder coder) : base (NSObjectFlag.Empty)
		{
			IsDirectBinding = GetType ().Assembly == global::ApiDefinition.Messaging.this_assembly;
			if (IsDirectBinding) {
				InitializeHandle (global::ApiDefinition.Messaging.IntPtr_objc_msgSend_IntPtr (this.Handle, global::ObjCRuntime.Selector.GetHandle ("initWithCoder:"), coder.Handle), "initWithCoder:");
			} else {
				InitializeHandle (global::ApiDefinition.Messaging.IntPtr_objc_msgSendSuper_IntPtr (this.SuperHandle, global::ObjCRuntime.Selector.GetHandle ("initWithCoder:"), coder.Handle), "initWithCoder:");
			}
			// Keeps the coder reachable until the native call has returned, so it cannot be
			// collected while its raw handle is still in use.
			GC.KeepAlive (coder);
		}

		/// <summary>
		/// Lets subclasses manage native creation themselves. Nothing is sent to the native side;
		/// only the binding flag is set.
		/// </summary>
		[BindingImpl (BindingImplOptions.GeneratedCode | BindingImplOptions.Optimizable)]
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected RTCMTLVideoView (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = GetType ().Assembly == global::ApiDefinition.Messaging.this_assembly;
		}

		/// <summary>
		/// Wraps a native object that already exists, for example when ConstructNSObject or
		/// _Xamarin_ConstructNSObject is given a handle. It sends no init message.
		/// </summary>
		[BindingImpl (BindingImplOptions.GeneratedCode | BindingImplOptions.Optimizable)]
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal RTCMTLVideoView (ObjCRuntime.NativeHandle handle) : base (handle)
		{
			IsDirectBinding = GetType ().Assembly == global::ApiDefinition.Messaging.this_assembly;
		}

		/// <summary>
		/// Passes the CGRect by value through the CGRect-specific send variant and picks the direct
		/// or super path the same way as the other constructors.
		/// </summary>
		[Export ("initWithFrame:")]
		[BindingImpl (BindingImplOptions.GeneratedCode | BindingImplOptions.Optimizable)]
		public RTCMTLVideoView (CGRect frame) : base (NSObjectFlag.Empty)
		{
			IsDirectBinding = GetType ().Assembly == global::ApiDefinition.Messaging.this_assembly;
			if (IsDirectBinding) {
				InitializeHandle (global::ApiDefinition.Messaging.NativeHandle_objc_msgSend_CGRect (this.Handle, global::ObjCRuntime.Selector.GetHandle ("initWithFrame:"), frame), "initWithFrame:");
			} else {
				InitializeHandle (global::ApiDefinition.Messaging.NativeHandle_objc_msgSendSuper_CGRect (this.SuperHandle, global::ObjCRuntime.Selector.GetHandle ("initWithFrame:"), frame), "initWithFrame:");
			}
		}

		/// <summary>
		/// Reads and writes a native-sized integer with no range check, so any nint value reaches
		/// the native setter unchanged.
		/// </summary>
		[BindingImpl (BindingImplOptions.GeneratedCode | BindingImplOptions.Optimizable)]
		public virtual nint VideoContentMode {
			[Export ("videoContentMode")]
			get {
				nint _ret;
				if (IsDirectBinding) {
					_ret = global::ApiDefinition.Messaging.IntPtr_objc_msgSend (this.Handle, global::ObjCRuntime.Selector.GetHandle ("videoContentMode"));
				} else {
					_ret = global::ApiDefinition.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, global::ObjCRuntime.Selector.GetHandle ("videoContentMode"));
				}
				return _ret;
			}
			[Export ("setVideoContentMode:")]
			set {
				if (IsDirectBinding) {
					global::ApiDefinition.Messaging.void_objc_msgSend_IntPtr (this.Handle, global::ObjCRuntime.Selector.GetHandle ("setVideoContentMode:"), value);
				} else {
					global::ApiDefinition.Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, global::ObjCRuntime.Selector.GetHandle ("setVideoContentMode:"), value);
				}
			}
		}

		/// <summary>
		/// Looked up once by native class name when the type is initialized. ClassHandle,
		/// Appearance and the non-generic appearance methods all share this value.
		/// </summary>
		static readonly NativeHandle class_ptr = Class.GetHandle ("RTCMTLVideoView");
		
		/// <summary>
		/// Every read sends "appearance" to the class and wraps the result in a new
		/// RTCMTLVideoViewAppearance object.
		/// </summary>
		public static RTCMTLVideoViewAppearance Appearance {
			get {
				return new RTCMTLVideoViewAppearance (global::ApiDefinition.Messaging.IntPtr_objc_msgSend (class_ptr, global::ObjCRuntime.Selector.GetHandle ("appearance")));
			}
		}

		/// <summary>
		/// Uses the native class of T rather than class_ptr, so appearance settings made through it
		/// apply to that subclass only.
		/// </summary>
		public static RTCMTLVideoViewAppearance GetAppearance<T> () where T: RTCMTLVideoView
		{
			return new RTCMTLVideoViewAppearance (global::ApiDefinition.Messaging.IntPtr_objc_msgSend (Class.GetHandle (typeof (T)), global::ObjCRuntime.Selector.GetHandle ("appearance")));
		}

		/// <summary>
		/// Passes the container types to UIAppearance.GetAppearance, which limits the settings to
		/// instances inside those containers.
		/// </summary>
		public static RTCMTLVideoViewAppearance AppearanceWhenContainedIn (params global::System.Type[] containers)
		{
			 return new RTCMTLVideoViewAppearance (global::UIKit.UIAppearance.GetAppearance (class_ptr, containers));
		}

		/// <summary>
		/// Chooses the appearance proxy by trait collection. The overloads below add container
		/// types, a subclass T, or both.
		/// </summary>
		public static RTCMTLVideoViewAppearance GetAppearance (UITraitCollection traits)
		{
			return new RTCMTLVideoViewAppearance (global::UIKit.UIAppearance.GetAppearance (class_ptr, traits));
		}

		public static RTCMTLVideoViewAppearance GetAppearance (UITraitCollection traits, params global::System.Type[] containers)
		{
			return new RTCMTLVideoViewAppearance (global::UIKit.UIAppearance.GetAppearance (class_ptr, traits, containers));
		}

		/// <summary>
		/// Like the trait-only overload, but targets the native class of T.
		/// </summary>
		public static RTCMTLVideoViewAppearance GetAppearance<T> (UITraitCollection traits) where T: RTCMTLVideoView
		{
			return new RTCMTLVideoViewAppearance (global::UIKit.UIAppearance.GetAppearance (Class.GetHandle (typeof (T)), traits));
		}

		public static RTCMTLVideoViewAppearance GetAppearance<T> (UITraitCollection traits, params global::System.Type[] containers) where T: RTCMTLVideoView
		{
			return new RTCMTLVideoViewAppearance (global::UIKit.UIAppearance.GetAppearance (Class.GetHandle (typeof (T)), traits, containers));
		}

		/// <summary>
		/// Factory that wraps an existing handle without changing ownership.
		/// </summary>
		public static global::Foundation.NSObject _Xamarin_ConstructNSObject (NativeHandle nativeHandle) { return new RTCMTLVideoView (nativeHandle); }
		/// <summary>
		/// When owns is true, the caller is handing over a reference. The new wrapper's extra
		/// reference is therefore released through Runtime.TryReleaseINativeObject, which keeps the
		/// count balanced.
		/// </summary>
		public static new INativeObject _Xamarin_ConstructINativeObject (NativeHandle nativeHandle, bool owns) { var ret = new RTCMTLVideoView (nativeHandle); if (owns) Runtime.TryReleaseINativeObject (ret); return ret; }

		/// <summary>
		/// The appearance proxy derives from UIViewAppearance, so UIView appearance properties can
		/// also be set through it.
		/// </summary>
		public class RTCMTLVideoViewAppearance : global::UIKit.UIView.UIViewAppearance {
			/// <summary>
			/// Accepts an IntPtr. The NativeHandle-taking factories below call it with a
			/// NativeHandle.
			/// </summary>
			protected internal RTCMTLVideoViewAppearance (IntPtr handle) : base (handle)
			{
			}
						public static global::Foundation.NSObject _Xamarin_ConstructNSObject (NativeHandle nativeHandle) { return new RTCMTLVideoView.RTCMTLVideoViewAppearance (nativeHandle); }
			/// <summary>
			/// Uses the same owns handling as the view's factory: when owns is true, the reference
			/// handed over is balanced through TryReleaseINativeObject.
			/// </summary>
			public static new INativeObject _Xamarin_ConstructINativeObject (NativeHandle nativeHandle, bool owns) { var ret = new RTCMTLVideoView.RTCMTLVideoViewAppearance (nativeHandle); if (owns) Runtime.TryReleaseINativeObject (ret); return ret; }
		} /* class RTCMTLVideoViewAppearance */
	}

	/// <summary>
	/// Represents a native object that implements the peer-connection delegate protocol but has no
	/// managed class. RegisterWrapperTypes maps IRTCPeerConnectionDelegate to this type, and
	/// ConstructINativeObject builds it.
	/// </summary>
	internal sealed class RTCPeerConnectionDelegateWrapper : BaseWrapper, IRTCPeerConnectionDelegate {
		/// <summary>
		/// Conditional preservation keeps this constructor whenever the type itself is kept,
		/// because it is reached only through the registrar and the factory below.
		/// </summary>
		[Preserve (Conditional = true)]
		public RTCPeerConnectionDelegateWrapper (ObjCRuntime.NativeHandle handle, bool owns) : base (handle, owns)
		{
		}

		/// <summary>
		/// Unlike the view's factory, this passes owns straight to the BaseWrapper constructor
		/// instead of releasing a reference itself.
		/// </summary>
		public static INativeObject _Xamarin_ConstructINativeObject (NativeHandle nativeHandle, bool owns) { return new RTCPeerConnectionDelegateWrapper (nativeHandle, owns); }
	} /* class RTCPeerConnectionDelegateWrapper */
}
