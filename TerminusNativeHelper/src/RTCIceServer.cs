/*
 * Wraps a native relay server description so managed code can build one from URL strings, a
 * username and a credential, and read the URLs back. Every constructor sets IsDirectBinding first,
 * and each native call then branches on it. A plain instance messages its own handle, while a
 * subclass defined in another assembly messages its superclass handle. The native class handle is
 * looked up once and shared by all instances.
 */
using System;
using System.ComponentModel;
using CoreFoundation;
using Foundation;
using ObjCRuntime;

namespace Terminus.NativeHelper {
	/// <summary>C# wrapper for the WebRTC RTCIceServer Objective-C class.</summary>
	[Register("RTCIceServer", true)]
	public class RTCIceServer : NSObject {
		/// <summary>
		/// Resolved by name when the type initializes and returned by ClassHandle, so the runtime
		/// allocates instances of the native class.
		/// </summary>
		[global::ObjCRuntime.BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
		static readonly NativeHandle class_ptr = Class.GetHandle ("RTCIceServer");
		/// <inheritdoc />
		public override NativeHandle ClassHandle { get { return class_ptr; } }

		[global::ObjCRuntime.BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		protected RTCIceServer (NSObjectFlag t) : base (t)
		{
			// Used when the runtime wraps an existing native object; the flag must still be set so
			// the property getter picks the right send path.
			IsDirectBinding = GetType ().Assembly == global::ApiDefinition.Messaging.this_assembly;
		}

		[global::ObjCRuntime.BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		protected internal RTCIceServer (NativeHandle handle) : base (handle)
		{
			IsDirectBinding = GetType ().Assembly == global::ApiDefinition.Messaging.this_assembly;
		}

		[Export ("init")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		[global::ObjCRuntime.BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
		public RTCIceServer () : base (NSObjectFlag.Empty)
		{
			IsDirectBinding = GetType ().Assembly == global::ApiDefinition.Messaging.this_assembly;
			// The superclass path keeps a managed subclass that overrides init from being called
			// back into itself.
			if (IsDirectBinding) {
				InitializeHandle (global::ApiDefinition.Messaging.IntPtr_objc_msgSend (this.Handle, Selector.GetHandle ("init")), "init");
			} else {
				InitializeHandle (global::ApiDefinition.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, Selector.GetHandle ("init")), "init");
			}
		}

		[Export ("initWithURLStrings:username:credential:")]
		[global::ObjCRuntime.BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
		public RTCIceServer (string[] urlStrings, string username, string credential) : base (NSObjectFlag.Empty)
		{
			// All three arguments are required, and a null one throws before any native string or
			// array is created.
			if (urlStrings is null)
				throw new ArgumentNullException ("urlStrings");
			if (username is null)
				throw new ArgumentNullException ("username");
			if (credential is null)
				throw new ArgumentNullException ("credential");
			// The using declaration disposes the array when the constructor ends, after the init
			// message has used its handle.
			using var nsa_urlStrings = NSArray.FromStrings (urlStrings);
			// These native strings belong to this constructor, which must release them itself.
			var nsu_username = CFString.CreateNative (username);
			var nsc_credential = CFString.CreateNative (credential);
			IsDirectBinding = GetType ().Assembly == global::ApiDefinition.Messaging.this_assembly;
			if (IsDirectBinding) {
				InitializeHandle (global::ApiDefinition.Messaging.NativeHandle_objc_msgSend_NativeHandle_NativeHandle_NativeHandle (this.Handle, Selector.GetHandle ("initWithURLStrings:username:credential:"), nsa_urlStrings.Handle, nsu_username, nsc_credential), "initWithURLStrings:username:credential:");
			} else {
				InitializeHandle (global::ApiDefinition.Messaging.NativeHandle_objc_msgSendSuper_NativeHandle_NativeHandle_NativeHandle (this.SuperHandle, Selector.GetHandle ("initWithURLStrings:username:credential:"), nsa_urlStrings.Handle, nsu_username, nsc_credential), "initWithURLStrings:username:credential:");
			}
			// Release comes only after InitializeHandle, so both strings stay valid for the whole
			// init message.
			CFString.ReleaseNative (nsu_username);
			CFString.ReleaseNative (nsc_credential);
		}

		[Export ("urlStrings")]
		[global::ObjCRuntime.BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
		public virtual string[] UrlStrings {
			get {
				string[] result;
				if (IsDirectBinding) {
					// The false argument leaves the returned native array unreleased, since the
					// getter does not own it. Each element becomes a managed string, so a server
					// built with two URLs yields a two-element array.
					result = CFArray.StringArrayFromHandle (global::ApiDefinition.Messaging.NativeHandle_objc_msgSend (this.Handle, Selector.GetHandle ("urlStrings")), false);
				} else {
					result = CFArray.StringArrayFromHandle (global::ApiDefinition.Messaging.NativeHandle_objc_msgSendSuper (this.SuperHandle, Selector.GetHandle ("urlStrings")), false);
				}
				return result;
			}
		}
	}
}
