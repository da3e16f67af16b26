//
// RTCSessionDescription.g.cs: Auto-generated bindings. DO NOT EDIT.
//

using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

using Foundation;
using ObjCRuntime;
using CoreFoundation;
using CoreGraphics;

namespace Terminus.NativeHelper {
	#pragma warning disable CA1420
	/// <summary>An encapsulation of an SDP   offer or answer.</summary>
	[Register ("RTCSessionDescription", true)]
	public class RTCSessionDescription : NSObject {
		[BindingImpl (BindingImplOptions.GeneratedCode | BindingImplOptions.Optimizable)]
		static readonly NativeHandle class_ptr = Class.GetHandle ("RTCSessionDescription");

		public override NativeHandle ClassHandle { get { return class_ptr; } }

		[BindingImpl (BindingImplOptions.GeneratedCode | BindingImplOptions.Optimizable)]
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		[Export ("init")]
		public RTCSessionDescription () : base (NSObjectFlag.Empty)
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
		protected RTCSessionDescription (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = GetType ().Assembly == ApiDefinition.Messaging.this_assembly;
		}

		[BindingImpl (BindingImplOptions.GeneratedCode | BindingImplOptions.Optimizable)]
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal RTCSessionDescription (NativeHandle handle) : base (handle)
		{
			IsDirectBinding = GetType ().Assembly == ApiDefinition.Messaging.this_assembly;
		}

		[Export ("initWithType:sdp:")]
		[BindingImpl (BindingImplOptions.GeneratedCode | BindingImplOptions.Optimizable)]
		public RTCSessionDescription (RTCSessionDescriptionType type, string sdp) : base (NSObjectFlag.Empty)
		{
			if (sdp is null)
				ObjCRuntime.ThrowHelper.ThrowArgumentNullException (nameof (sdp));
			var nssdp = CFString.CreateNative (sdp);
			IsDirectBinding = GetType ().Assembly == ApiDefinition.Messaging.this_assembly;
			if (IsDirectBinding) {
				InitializeHandle (ApiDefinition.Messaging.NativeHandle_objc_msgSend_IntPtr_NativeHandle (this.Handle, Selector.GetHandle ("initWithType:sdp:"), (nint) (long) type, nssdp), "initWithType:sdp:");
			} else {
				InitializeHandle (ApiDefinition.Messaging.NativeHandle_objc_msgSendSuper_IntPtr_NativeHandle (this.SuperHandle, Selector.GetHandle ("initWithType:sdp:"), (nint) (long) type, nssdp), "initWithType:sdp:");
			}
			CFString.ReleaseNative (nssdp);
		}

		[BindingImpl (BindingImplOptions.GeneratedCode | BindingImplOptions.Optimizable)]
		public virtual string Sdp {
			[Export ("sdp")]
			get {
				string ret;
				if (IsDirectBinding) {
					ret = CFString.FromHandle (ApiDefinition.Messaging.NativeHandle_objc_msgSend (this.Handle, Selector.GetHandle ("sdp")), false);
				} else {
					ret = CFString.FromHandle (ApiDefinition.Messaging.NativeHandle_objc_msgSendSuper (this.SuperHandle, Selector.GetHandle ("sdp")), false);
				}
				return ret;
			}
		}

		[BindingImpl (BindingImplOptions.GeneratedCode | BindingImplOptions.Optimizable)]
		public virtual RTCSessionDescriptionType Type {
			[Export ("type")]
			get {
				RTCSessionDescriptionType ret;
				if (IsDirectBinding) {
					ret = (RTCSessionDescriptionType) (long) ApiDefinition.Messaging.IntPtr_objc_msgSend (this.Handle, Selector.GetHandle ("type"));
				} else {
					ret = (RTCSessionDescriptionType) (long) ApiDefinition.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, Selector.GetHandle ("type"));
				}
				return ret;
			}
		}
	}
	#pragma warning restore CA1420
}
