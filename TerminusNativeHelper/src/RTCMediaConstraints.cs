/*
 * Wraps a native constraints object built from two dictionaries, one mandatory and one optional.
 * Each constructor sets IsDirectBinding before any native call, and that flag picks between
 * messaging the object itself or its superclass. The dictionaries are passed only as raw handles,
 * so the constructor keeps their managed wrappers alive until the native init returns.
 */
using System;
using System.ComponentModel;
using ObjCRuntime;
using Foundation;

namespace Terminus.NativeHelper {
	/// <summary>C# wrapper for the WebRTC RTCMediaConstraints Objective-C class.</summary>
	[Register("RTCMediaConstraints", true)]
	public class RTCMediaConstraints : NSObject {
		/// <summary>
		/// Resolved once from the native class name and shared by every instance through
		/// ClassHandle.
		/// </summary>
		[global::ObjCRuntime.BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
		static readonly NativeHandle class_ptr = Class.GetHandle ("RTCMediaConstraints");

		/// <inheritdoc />
		public override NativeHandle ClassHandle { get { return class_ptr; } }

		[global::ObjCRuntime.BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		protected RTCMediaConstraints (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = GetType ().Assembly == global::ApiDefinition.Messaging.this_assembly;
		}

		[global::ObjCRuntime.BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		protected internal RTCMediaConstraints (NativeHandle handle) : base (handle)
		{
			// Needed when the runtime wraps an existing native object, so that any later send
			// still takes the right path.
			IsDirectBinding = GetType ().Assembly == global::ApiDefinition.Messaging.this_assembly;
		}

		[Export ("init")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		[global::ObjCRuntime.BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
		public RTCMediaConstraints () : base (NSObjectFlag.Empty)
		{
			IsDirectBinding = GetType ().Assembly == global::ApiDefinition.Messaging.this_assembly;
			if (IsDirectBinding) {
				InitializeHandle (global::ApiDefinition.Messaging.IntPtr_objc_msgSend (this.Handle, Selector.GetHandle ("init")), "init");
			} else {
				InitializeHandle (global::ApiDefinition.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, Selector.GetHandle ("init")), "init");
			}
		}

		[Export ("initWithMandatoryConstraints:optionalConstraints:")]
		[global::ObjCRuntime.BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
		public RTCMediaConstraints (NSDictionary mandatory, NSDictionary optional) : base (NSObjectFlag.Empty)
		{
			// Both dictionaries are required: GetNonNullHandle throws ArgumentNullException naming
			// the parameter if one is null, before the native object is initialized. An empty
			// dictionary is not null and passes.
			var arg0 = mandatory.GetNonNullHandle (nameof (mandatory));
			var arg1 = optional.GetNonNullHandle (nameof (optional));
			IsDirectBinding = GetType ().Assembly == global::ApiDefinition.Messaging.this_assembly;
			if (IsDirectBinding) {
				InitializeHandle (global::ApiDefinition.Messaging.NativeHandle_objc_msgSend_NativeHandle_NativeHandle (this.Handle, Selector.GetHandle ("initWithMandatoryConstraints:optionalConstraints:"), arg0, arg1), "initWithMandatoryConstraints:optionalConstraints:");
			} else {
				InitializeHandle (global::ApiDefinition.Messaging.NativeHandle_objc_msgSendSuper_NativeHandle_NativeHandle (this.SuperHandle, Selector.GetHandle ("initWithMandatoryConstraints:optionalConstraints:"), arg0, arg1), "initWithMandatoryConstraints:optionalConstraints:");
			}
			// Without these calls the wrappers could be collected after their handles were read
			// but before the send returned, leaving the native side holding released dictionaries.
			GC.KeepAlive (mandatory);
			GC.KeepAlive (optional);
		}
	}
}
