//
// RTCPeerConnectionFactory.g.cs: Auto-generated bindings. DO NOT EDIT.
//

using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

using Foundation;
using ObjCRuntime;
using CoreFoundation;
using CoreGraphics;

namespace Terminus.NativeHelper {
	/// <summary>A factory for creating WebRTC media source and peer connection objects.</summary>
	[Register ("RTCPeerConnectionFactory", true)]
	public class RTCPeerConnectionFactory : NSObject {
		[BindingImpl (BindingImplOptions.GeneratedCode | BindingImplOptions.Optimizable)]
		static readonly NativeHandle class_ptr = Class.GetHandle ("RTCPeerConnectionFactory");

		public override NativeHandle ClassHandle { get { return class_ptr; } }

		[BindingImpl (BindingImplOptions.GeneratedCode | BindingImplOptions.Optimizable)]
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		[Export ("init")]
		public RTCPeerConnectionFactory () : base (NSObjectFlag.Empty)
		{
			IsDirectBinding = GetType ().Assembly == ApiDefinition.Messaging.this_assembly;
			if (IsDirectBinding) {
				InitializeHandle ((NativeHandle) ApiDefinition.Messaging.IntPtr_objc_msgSend (this.Handle, Selector.GetHandle ("init")), "init");
			} else {
				InitializeHandle ((NativeHandle) ApiDefinition.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, Selector.GetHandle ("init")), "init");
			}
		}

		[BindingImpl (BindingImplOptions.GeneratedCode | BindingImplOptions.Optimizable)]
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected RTCPeerConnectionFactory (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = GetType ().Assembly == ApiDefinition.Messaging.this_assembly;
		}

		[BindingImpl (BindingImplOptions.GeneratedCode | BindingImplOptions.Optimizable)]
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal RTCPeerConnectionFactory (NativeHandle handle) : base (handle)
		{
			IsDirectBinding = GetType ().Assembly == ApiDefinition.Messaging.this_assembly;
		}

		[Export ("audioSourceWithConstraints:")]
		[BindingImpl (BindingImplOptions.GeneratedCode | BindingImplOptions.Optimizable)]
		public virtual RTCAudioSource CreateAudioSource (RTCMediaConstraints constraints)
		{
			var native_constraints = constraints.GetNonNullHandle (nameof (constraints));
			RTCAudioSource ret;
			if (IsDirectBinding) {
				ret = Runtime.GetNSObject<RTCAudioSource> (ApiDefinition.Messaging.NativeHandle_objc_msgSend_NativeHandle (this.Handle, Selector.GetHandle ("audioSourceWithConstraints:"), native_constraints), false);
			} else {
				ret = Runtime.GetNSObject<RTCAudioSource> (ApiDefinition.Messaging.NativeHandle_objc_msgSendSuper_NativeHandle (this.SuperHandle, Selector.GetHandle ("audioSourceWithConstraints:"), native_constraints), false);
			}
			GC.KeepAlive (constraints);
			return ret;
		}

		[Export ("audioTrackWithSource:trackId:")]
		[BindingImpl (BindingImplOptions.GeneratedCode | BindingImplOptions.Optimizable)]
		public virtual RTCAudioTrack CreateAudioTrack (RTCAudioSource source, string trackId)
		{
			var native_source = source.GetNonNullHandle (nameof (source));
			if (trackId is null)
				ObjCRuntime.ThrowHelper.ThrowArgumentNullException (nameof (trackId));
			var nstrackId = CFString.CreateNative (trackId);
			RTCAudioTrack ret;
			if (IsDirectBinding) {
				ret = Runtime.GetNSObject<RTCAudioTrack> (ApiDefinition.Messaging.NativeHandle_objc_msgSend_NativeHandle_NativeHandle (this.Handle, Selector.GetHandle ("audioTrackWithSource:trackId:"), native_source, nstrackId), false);
			} else {
				ret = Runtime.GetNSObject<RTCAudioTrack> (ApiDefinition.Messaging.NativeHandle_objc_msgSendSuper_NativeHandle_NativeHandle (this.SuperHandle, Selector.GetHandle ("audioTrackWithSource:trackId:"), native_source, nstrackId), false);
			}
			GC.KeepAlive (source);
			CFString.ReleaseNative (nstrackId);
			return ret;
		}

		[Export ("videoSource")]
		[BindingImpl (BindingImplOptions.GeneratedCode | BindingImplOptions.Optimizable)]
		public virtual RTCVideoSource CreateVideoSource ()
		{
			RTCVideoSource ret;
			if (IsDirectBinding) {
				ret = Runtime.GetNSObject<RTCVideoSource> (ApiDefinition.Messaging.NativeHandle_objc_msgSend (this.Handle, Selector.GetHandle ("videoSource")), false);
			} else {
				ret = Runtime.GetNSObject<RTCVideoSource> (ApiDefinition.Messaging.NativeHandle_objc_msgSendSuper (this.SuperHandle, Selector.GetHandle ("videoSource")), false);
			}
			return ret;
		}

		[Export ("videoTrackWithSource:trackId:")]
		[BindingImpl (BindingImplOptions.GeneratedCode | BindingImplOptions.Optimizable)]
		public virtual RTCVideoTrack CreateVideoTrack (RTCVideoSource source, string trackId)
		{
			var native_source = source.GetNonNullHandle (nameof (source));
			if (trackId is null)
				ObjCRuntime.ThrowHelper.ThrowArgumentNullException (nameof (trackId));
			var nstrackId = CFString.CreateNative (trackId);
			RTCVideoTrack ret;
			if (IsDirectBinding) {
				ret = Runtime.GetNSObject<RTCVideoTrack> (ApiDefinition.Messaging.NativeHandle_objc_msgSend_NativeHandle_NativeHandle (this.Handle, Selector.GetHandle ("videoTrackWithSource:trackId:"), native_source, nstrackId), false);
			} else {
				ret = Runtime.GetNSObject<RTCVideoTrack> (ApiDefinition.Messaging.NativeHandle_objc_msgSendSuper_NativeHandle_NativeHandle (this.SuperHandle, Selector.GetHandle ("videoTrackWithSource:trackId:"), native_source, nstrackId), false);
			}
			GC.KeepAlive (source);
			CFString.ReleaseNative (nstrackId);
			return ret;
		}

		[Export ("peerConnectionWithConfiguration:constraints:delegate:")]
		[BindingImpl (BindingImplOptions.GeneratedCode | BindingImplOptions.Optimizable)]
		public virtual RTCPeerConnection PeerConnection (RTCConfiguration configuration, RTCMediaConstraints constraints, RTCPeerConnectionDelegate @delegate)
		{
			var native_configuration = configuration.GetNonNullHandle (nameof (configuration));
			var native_constraints = constraints.GetNonNullHandle (nameof (constraints));
			var native_delegate = @delegate.GetHandle ();
			RTCPeerConnection ret;
			if (IsDirectBinding) {
				ret = Runtime.GetNSObject<RTCPeerConnection> (ApiDefinition.Messaging.NativeHandle_objc_msgSend_NativeHandle_NativeHandle_NativeHandle (this.Handle, Selector.GetHandle ("peerConnectionWithConfiguration:constraints:delegate:"), native_configuration, native_constraints, native_delegate), false);
			} else {
				ret = Runtime.GetNSObject<RTCPeerConnection> (ApiDefinition.Messaging.NativeHandle_objc_msgSendSuper_NativeHandle_NativeHandle_NativeHandle (this.SuperHandle, Selector.GetHandle ("peerConnectionWithConfiguration:constraints:delegate:"), native_configuration, native_constraints, native_delegate), false);
			}
			GC.KeepAlive (configuration);
			GC.KeepAlive (constraints);
			GC.KeepAlive (@delegate);
			return ret;
		}
	}
}
