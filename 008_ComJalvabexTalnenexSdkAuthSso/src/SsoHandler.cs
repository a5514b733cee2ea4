/*
 * Exposes a Java auth handler class to C# by holding a JNI handle to a Java instance and
 * forwarding each call to it. Both the Java class reference and every method ID are looked up on
 * first use and kept in static fields that all instances share, so class_ref is resolved before
 * any method ID is. Each instance method has two paths. The public wrapper packs its arguments
 * into a JValue array and calls into Java. The n_ callback, reached through its Get…Handler
 * delegate, turns Java's raw handles back into managed objects so a managed override can run when
 * Java calls the method.
 */
using System;
using System.Text;
using Android.Runtime;

namespace Com.Jalvabex.Talnenex.Sdk.Auth.Sso
{
	/// <java-name>
	/// com/jalvabex/talnenex/sdk/auth/sso/SsoHandler
	/// </java-name>
	[global::Android.Runtime.Register ("com/jalvabex/talnenex/sdk/auth/sso/SsoHandler", DoNotGenerateAcw=true)]
	public class SsoHandler : global::Java.Lang.Object {
		// Metadata.xml XPath class reference: path="/api/package[@name='com.jalvabex.talnenex.sdk.auth.sso']/class[@name='SsoHandler']"
		internal static IntPtr java_class_handle;
		/// <summary>
		/// FindClass fills java_class_handle on the first read and returns that cached reference on
		/// later reads, so the class is looked up only once per process.
		/// </summary>
		internal static IntPtr class_ref {
			get {
				return JNIEnv.FindClass ("com/jalvabex/talnenex/sdk/auth/sso/SsoHandler", ref java_class_handle);
			}
		}

		/// <summary>
		/// The wrappers below compare the runtime type with ThresholdType to choose between virtual
		/// and nonvirtual dispatch against this Java class.
		/// </summary>
		protected override IntPtr ThresholdClass {
			get { return class_ref; }
		}

		protected override global::System.Type ThresholdType {
			get { return typeof (SsoHandler); }
		}

		/// <summary>
		/// Used when the runtime wraps a Java object that already exists; transfer says whether
		/// this wrapper takes over the passed reference or leaves it with the caller.
		/// </summary>
		protected SsoHandler (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) {}

		static IntPtr id_ctor_Landroid_app_Activity_Lcom_jalvabex_talnenex_sdk_auth_TalnenexAuth_;
		// Metadata.xml XPath constructor reference: path="/api/package[@name='com.jalvabex.talnenex.sdk.auth.sso']/class[@name='SsoHandler']/constructor[@name='SsoHandler' and count(parameter)=2 and parameter[1][@type='android.app.Activity'] and parameter[2][@type='com.jalvabex.talnenex.sdk.auth.TalnenexAuth']]"
		[Register (".ctor", "(Landroid/app/Activity;Lcom/jalvabex/talnenex/sdk/auth/TalnenexAuth;)V", "")]
		public unsafe SsoHandler (global::Android.App.Activity p0, global::Com.Jalvabex.Talnenex.Sdk.Auth.TalnenexAuth p1)
			: base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			// A handle is already set when the Java object was created first and is now getting
			// its managed peer, so creating a second Java instance here would orphan the first.
			if (Handle != IntPtr.Zero)
				return;

			const string __id = "(Landroid/app/Activity;Lcom/jalvabex/talnenex/sdk/auth/TalnenexAuth;)V";
			JValue* __args = stackalloc JValue [2];
			__args [0] = new JValue (p0);
			__args [1] = new JValue (p1);
			// For a managed subclass, the instance is created from the subclass's own Java type,
			// found through the signature string, so Java-side calls to overridden methods come
			// back to the subclass rather than to this class.
			if (GetType () != typeof (SsoHandler)) {
				SetHandle (
						global::Android.Runtime.JNIEnv.StartCreateInstance (GetType (), __id, __args),
						JniHandleOwnership.TransferLocalRef);
				global::Android.Runtime.JNIEnv.FinishCreateInstance (Handle, __id, __args);
				return;
			}

			// The constructor ID is cached in a static field after the first construction of an
			// exact SsoHandler; later constructions skip the lookup.
			if (id_ctor_Landroid_app_Activity_Lcom_jalvabex_talnenex_sdk_auth_TalnenexAuth_ == IntPtr.Zero)
				id_ctor_Landroid_app_Activity_Lcom_jalvabex_talnenex_sdk_auth_TalnenexAuth_ = JNIEnv.GetMethodID (class_ref, "<init>", "(Landroid/app/Activity;Lcom/jalvabex/talnenex/sdk/auth/TalnenexAuth;)V");
			// StartCreateInstance yields a local reference, and TransferLocalRef hands it to
			// SetHandle, which becomes responsible for it.
			SetHandle (
					global::Android.Runtime.JNIEnv.StartCreateInstance (class_ref, id_ctor_Landroid_app_Activity_Lcom_jalvabex_talnenex_sdk_auth_TalnenexAuth_, __args),
					JniHandleOwnership.TransferLocalRef);
			JNIEnv.FinishCreateInstance (Handle, class_ref, id_ctor_Landroid_app_Activity_Lcom_jalvabex_talnenex_sdk_auth_TalnenexAuth_, __args);
		}
		/// <summary>
		/// Holds the marshalling delegate so it is built once and reused for every registration of
		/// the one-argument authorize.
		/// </summary>
		static Delegate cb_authorize_Lcom_jalvabex_talnenex_sdk_auth_TalnenexAuthListener_;
#pragma warning disable 0169
		/// <summary>
		/// Named in the Register attribute of Authorize(listener), so the runtime finds it by name
		/// when it binds the Java native method for a managed subclass; it lazily creates and
		/// caches the delegate around the n_ method.
		/// </summary>
		static Delegate GetAuthorize_Lcom_jalvabex_talnenex_sdk_auth_TalnenexAuthListener_Handler ()
		{
			if (cb_authorize_Lcom_jalvabex_talnenex_sdk_auth_TalnenexAuthListener_ == null)
				cb_authorize_Lcom_jalvabex_talnenex_sdk_auth_TalnenexAuthListener_ = JNINativeWrapper.CreateDelegate ((Action<IntPtr, IntPtr, IntPtr>) n_Authorize_Lcom_jalvabex_talnenex_sdk_auth_TalnenexAuthListener_);
			return cb_authorize_Lcom_jalvabex_talnenex_sdk_auth_TalnenexAuthListener_;
		}

		/// <summary>
		/// Runs when Java calls authorize on a subclassed instance. Both handles belong to the Java
		/// caller, so they are wrapped with DoNotTransfer, and the call goes through the virtual
		/// Authorize so a managed override is what runs.
		/// </summary>
		static void n_Authorize_Lcom_jalvabex_talnenex_sdk_auth_TalnenexAuthListener_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
		{
			global::Com.Jalvabex.Talnenex.Sdk.Auth.Sso.SsoHandler __this = global::Java.Lang.Object.GetObject<global::Com.Jalvabex.Talnenex.Sdk.Auth.Sso.SsoHandler> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			global::Com.Jalvabex.Talnenex.Sdk.Auth.ITalnenexAuthListener p0 = global::Java.Lang.Object.GetObject<global::Com.Jalvabex.Talnenex.Sdk.Auth.ITalnenexAuthListener> (native_p0, JniHandleOwnership.DoNotTransfer);
			__this.Authorize (p0);
		}
#pragma warning restore 0169

		/// <summary>
		/// Cached method ID for the one-argument authorize, resolved against class_ref on first
		/// call.
		/// </summary>
		static IntPtr id_authorize_Lcom_jalvabex_talnenex_sdk_auth_TalnenexAuthListener_;
		// Metadata.xml XPath method reference: path="/api/package[@name='com.jalvabex.talnenex.sdk.auth.sso']/class[@name='SsoHandler']/method[@name='authorize' and count(parameter)=1 and parameter[1][@type='com.jalvabex.talnenex.sdk.auth.TalnenexAuthListener']]"
		[Register ("authorize", "(Lcom/jalvabex/talnenex/sdk/auth/TalnenexAuthListener;)V", "GetAuthorize_Lcom_jalvabex_talnenex_sdk_auth_TalnenexAuthListener_Handler")]
		public virtual unsafe void Authorize (global::Com.Jalvabex.Talnenex.Sdk.Auth.ITalnenexAuthListener p0)
		{
			if (id_authorize_Lcom_jalvabex_talnenex_sdk_auth_TalnenexAuthListener_ == IntPtr.Zero)
				id_authorize_Lcom_jalvabex_talnenex_sdk_auth_TalnenexAuthListener_ = JNIEnv.GetMethodID (class_ref, "authorize", "(Lcom/jalvabex/talnenex/sdk/auth/TalnenexAuthListener;)V");
			JValue* __args = stackalloc JValue [1];
			__args [0] = new JValue (p0);
			// An exact SsoHandler gets a normal virtual call. A subclass gets a nonvirtual call to
			// this class's Java implementation, which keeps base.Authorize from calling back into
			// the managed override. That branch looks the method ID up again on each call instead
			// of using the cache.
			if (GetType () == ThresholdType)
				JNIEnv.CallVoidMethod (Handle, id_authorize_Lcom_jalvabex_talnenex_sdk_auth_TalnenexAuthListener_, __args);
			else
				JNIEnv.CallNonvirtualVoidMethod (Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "authorize", "(Lcom/jalvabex/talnenex/sdk/auth/TalnenexAuthListener;)V"), __args);
		}

		/// <summary>
		/// Cached delegate for the listener-plus-string overload; the same once-only pattern as the
		/// one-argument form.
		/// </summary>
		static Delegate cb_authorize_Lcom_jalvabex_talnenex_sdk_auth_TalnenexAuthListener_Ljava_lang_String_;
#pragma warning disable 0169
		static Delegate GetAuthorize_Lcom_jalvabex_talnenex_sdk_auth_TalnenexAuthListener_Ljava_lang_String_Handler ()
		{
			if (cb_authorize_Lcom_jalvabex_talnenex_sdk_auth_TalnenexAuthListener_Ljava_lang_String_ == null)
				cb_authorize_Lcom_jalvabex_talnenex_sdk_auth_TalnenexAuthListener_Ljava_lang_String_ = JNINativeWrapper.CreateDelegate ((Action<IntPtr, IntPtr, IntPtr, IntPtr>) n_Authorize_Lcom_jalvabex_talnenex_sdk_auth_TalnenexAuthListener_Ljava_lang_String_);
			return cb_authorize_Lcom_jalvabex_talnenex_sdk_auth_TalnenexAuthListener_Ljava_lang_String_;
		}

		/// <summary>
		/// The Java string handle is copied into a managed string without taking ownership, since
		/// the caller still owns that local reference.
		/// </summary>
		static void n_Authorize_Lcom_jalvabex_talnenex_sdk_auth_TalnenexAuthListener_Ljava_lang_String_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0, IntPtr native_p1)
		{
			global::Com.Jalvabex.Talnenex.Sdk.Auth.Sso.SsoHandler __this = global::Java.Lang.Object.GetObject<global::Com.Jalvabex.Talnenex.Sdk.Auth.Sso.SsoHandler> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			global::Com.Jalvabex.Talnenex.Sdk.Auth.ITalnenexAuthListener p0 = global::Java.Lang.Object.GetObject<global::Com.Jalvabex.Talnenex.Sdk.Auth.ITalnenexAuthListener> (native_p0, JniHandleOwnership.DoNotTransfer);
			string p1 = JNIEnv.GetString (native_p1, JniHandleOwnership.DoNotTransfer);
			__this.Authorize (p0, p1);
		}
#pragma warning restore 0169

		/// <summary>
		/// Cached method ID for the two-argument authorize, keyed by its own signature so it never
		/// collides with the other overloads.
		/// </summary>
		static IntPtr id_authorize_Lcom_jalvabex_talnenex_sdk_auth_TalnenexAuthListener_Ljava_lang_String_;
		// Metadata.xml XPath method reference: path="/api/package[@name='com.jalvabex.talnenex.sdk.auth.sso']/class[@name='SsoHandler']/method[@name='authorize' and count(parameter)=2 and parameter[1][@type='com.jalvabex.talnenex.sdk.auth.TalnenexAuthListener'] and parameter[2][@type='java.lang.String']]"
		[Register ("authorize", "(Lcom/jalvabex/talnenex/sdk/auth/TalnenexAuthListener;Ljava/lang/String;)V", "GetAuthorize_Lcom_jalvabex_talnenex_sdk_auth_TalnenexAuthListener_Ljava_lang_String_Handler")]
		public virtual unsafe void Authorize (global::Com.Jalvabex.Talnenex.Sdk.Auth.ITalnenexAuthListener p0, string p1)
		{
			if (id_authorize_Lcom_jalvabex_talnenex_sdk_auth_TalnenexAuthListener_Ljava_lang_String_ == IntPtr.Zero)
				id_authorize_Lcom_jalvabex_talnenex_sdk_auth_TalnenexAuthListener_Ljava_lang_String_ = JNIEnv.GetMethodID (class_ref, "authorize", "(Lcom/jalvabex/talnenex/sdk/auth/TalnenexAuthListener;Ljava/lang/String;)V");
			// NewString makes a Java string local reference that this method owns. The finally
			// block deletes it even if the Java call throws, so repeated calls do not pile up
			// local references.
			IntPtr native_p1 = JNIEnv.NewString (p1);
			try {
				JValue* __args = stackalloc JValue [2];
				__args [0] = new JValue (p0);
				__args [1] = new JValue (native_p1);
				if (GetType () == ThresholdType)
					JNIEnv.CallVoidMethod (Handle, id_authorize_Lcom_jalvabex_talnenex_sdk_auth_TalnenexAuthListener_Ljava_lang_String_, __args);
				else
					JNIEnv.CallNonvirtualVoidMethod (Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "authorize", "(Lcom/jalvabex/talnenex/sdk/auth/TalnenexAuthListener;Ljava/lang/String;)V"), __args);
			} finally {
				JNIEnv.DeleteLocalRef (native_p1);
			}
		}

		/// <summary>
		/// Cached delegate for the int, listener, string overload; its Action type carries the int
		/// as a plain int because primitives need no handle conversion.
		/// </summary>
		static Delegate cb_authorize_ILcom_jalvabex_talnenex_sdk_auth_TalnenexAuthListener_Ljava_lang_String_;
#pragma warning disable 0169
		static Delegate GetAuthorize_ILcom_jalvabex_talnenex_sdk_auth_TalnenexAuthListener_Ljava_lang_String_Handler ()
		{
			if (cb_authorize_ILcom_jalvabex_talnenex_sdk_auth_TalnenexAuthListener_Ljava_lang_String_ == null)
				cb_authorize_ILcom_jalvabex_talnenex_sdk_auth_TalnenexAuthListener_Ljava_lang_String_ = JNINativeWrapper.CreateDelegate ((Action<IntPtr, IntPtr, int, IntPtr, IntPtr>) n_Authorize_ILcom_jalvabex_talnenex_sdk_auth_TalnenexAuthListener_Ljava_lang_String_);
			return cb_authorize_ILcom_jalvabex_talnenex_sdk_auth_TalnenexAuthListener_Ljava_lang_String_;
		}

		/// <summary>
		/// p0 arrives as a Java int and is passed straight through; only the listener and string
		/// handles need wrapping.
		/// </summary>
		static void n_Authorize_ILcom_jalvabex_talnenex_sdk_auth_TalnenexAuthListener_Ljava_lang_String_ (IntPtr jnienv, IntPtr native__this, int p0, IntPtr native_p1, IntPtr native_p2)
		{
			global::Com.Jalvabex.Talnenex.Sdk.Auth.Sso.SsoHandler __this = global::Java.Lang.Object.GetObject<global::Com.Jalvabex.Talnenex.Sdk.Auth.Sso.SsoHandler> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			global::Com.Jalvabex.Talnenex.Sdk.Auth.ITalnenexAuthListener p1 = global::Java.Lang.Object.GetObject<global::Com.Jalvabex.Talnenex.Sdk.Auth.ITalnenexAuthListener> (native_p1, JniHandleOwnership.DoNotTransfer);
			string p2 = JNIEnv.GetString (native_p2, JniHandleOwnership.DoNotTransfer);
			__this.Authorize (p0, p1, p2);
		}
#pragma warning restore 0169

		static IntPtr id_authorize_ILcom_jalvabex_talnenex_sdk_auth_TalnenexAuthListener_Ljava_lang_String_;
		// Metadata.xml XPath method reference: path="/api/package[@name='com.jalvabex.talnenex.sdk.auth.sso']/class[@name='SsoHandler']/method[@name='authorize' and count(parameter)=3 and parameter[1][@type='int'] and parameter[2][@type='com.jalvabex.talnenex.sdk.auth.TalnenexAuthListener'] and parameter[3][@type='java.lang.String']]"
		[Register ("authorize", "(ILcom/jalvabex/talnenex/sdk/auth/TalnenexAuthListener;Ljava/lang/String;)V", "GetAuthorize_ILcom_jalvabex_talnenex_sdk_auth_TalnenexAuthListener_Ljava_lang_String_Handler")]
		public virtual unsafe void Authorize (int p0, global::Com.Jalvabex.Talnenex.Sdk.Auth.ITalnenexAuthListener p1, string p2)
		{
			if (id_authorize_ILcom_jalvabex_talnenex_sdk_auth_TalnenexAuthListener_Ljava_lang_String_ == IntPtr.Zero)
				id_authorize_ILcom_jalvabex_talnenex_sdk_auth_TalnenexAuthListener_Ljava_lang_String_ = JNIEnv.GetMethodID (class_ref, "authorize", "(ILcom/jalvabex/talnenex/sdk/auth/TalnenexAuthListener;Ljava/lang/String;)V");
			// Only the string argument needs a temporary Java reference here; the int and the
			// listener go into JValue directly.
			IntPtr native_p2 = JNIEnv.NewString (p2);
			try {
				JValue* __args = stackalloc JValue [3];
				__args [0] = new JValue (p0);
				__args [1] = new JValue (p1);
				__args [2] = new JValue (native_p2);
				// Same dispatch choice as the other wrappers: virtual for an exact SsoHandler,
				// nonvirtual against ThresholdClass for a subclass.
				if (GetType () == ThresholdType)
					JNIEnv.CallVoidMethod (Handle, id_authorize_ILcom_jalvabex_talnenex_sdk_auth_TalnenexAuthListener_Ljava_lang_String_, __args);
				else
					JNIEnv.CallNonvirtualVoidMethod (Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "authorize", "(ILcom/jalvabex/talnenex/sdk/auth/TalnenexAuthListener;Ljava/lang/String;)V"), __args);
			} finally {
				JNIEnv.DeleteLocalRef (native_p2);
			}
		}

		/// <summary>
		/// Cached delegate for authorizeCallBack, letting a managed subclass receive the two ints
		/// and the Intent when Java invokes it.
		/// </summary>
		static Delegate cb_authorizeCallBack_IILandroid_content_Intent_;
#pragma warning disable 0169
		static Delegate GetAuthorizeCallBack_IILandroid_content_Intent_Handler ()
		{
			if (cb_authorizeCallBack_IILandroid_content_Intent_ == null)
				cb_authorizeCallBack_IILandroid_content_Intent_ = JNINativeWrapper.CreateDelegate ((Action<IntPtr, IntPtr, int, int, IntPtr>) n_AuthorizeCallBack_IILandroid_content_Intent_);
			return cb_authorizeCallBack_IILandroid_content_Intent_;
		}

		/// <summary>
		/// The two ints come through unchanged, and the Intent handle is wrapped with DoNotTransfer
		/// because the Java caller keeps ownership of it.
		/// </summary>
		static void n_AuthorizeCallBack_IILandroid_content_Intent_ (IntPtr jnienv, IntPtr native__this, int p0, int p1, IntPtr native_p2)
		{
			global::Com.Jalvabex.Talnenex.Sdk.Auth.Sso.SsoHandler __this = global::Java.Lang.Object.GetObject<global::Com.Jalvabex.Talnenex.Sdk.Auth.Sso.SsoHandler> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			global::Android.Content.Intent p2 = global::Java.Lang.Object.GetObject<global::Android.Content.Intent> (native_p2, JniHandleOwnership.DoNotTransfer);
			__this.AuthorizeCallBack (p0, p1, p2);
		}
#pragma warning restore 0169

		/// <summary>
		/// Cached method ID for authorizeCallBack, resolved on first call.
		/// </summary>
		static IntPtr id_authorizeCallBack_IILandroid_content_Intent_;
		// Metadata.xml XPath method reference: path="/api/package[@name='com.jalvabex.talnenex.sdk.auth.sso']/class[@name='SsoHandler']/method[@name='authorizeCallBack' and count(parameter)=3 and parameter[1][@type='int'] and parameter[2][@type='int'] and parameter[3][@type='android.content.Intent']]"
		[Register ("authorizeCallBack", "(IILandroid/content/Intent;)V", "GetAuthorizeCallBack_IILandroid_content_Intent_Handler")]
		public virtual unsafe void AuthorizeCallBack (int p0, int p1, global::Android.Content.Intent p2)
		{
			if (id_authorizeCallBack_IILandroid_content_Intent_ == IntPtr.Zero)
				id_authorizeCallBack_IILandroid_content_Intent_ = JNIEnv.GetMethodID (class_ref, "authorizeCallBack", "(IILandroid/content/Intent;)V");
			// None of the three arguments needs a temporary Java reference, so there is no
			// try/finally here, unlike the string overloads.
			JValue* __args = stackalloc JValue [3];
			__args [0] = new JValue (p0);
			__args [1] = new JValue (p1);
			__args [2] = new JValue (p2);
			if (GetType () == ThresholdType)
				JNIEnv.CallVoidMethod (Handle, id_authorizeCallBack_IILandroid_content_Intent_, __args);
			else
				JNIEnv.CallNonvirtualVoidMethod (Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "authorizeCallBack", "(IILandroid/content/Intent;)V"), __args);
		}

		/// <summary>
		/// The static method has no connector in its Register attribute and no n_ callback, so
		/// subclasses cannot override it and it always calls the Java static method on class_ref.
		/// </summary>
		static IntPtr id_isServiceExisted_Landroid_content_Context_Ljava_lang_String_;
		// Metadata.xml XPath method reference: path="/api/package[@name='com.jalvabex.talnenex.sdk.auth.sso']/class[@name='SsoHandler']/method[@name='isServiceExisted' and count(parameter)=2 and parameter[1][@type='android.content.Context'] and parameter[2][@type='java.lang.String']]"
		[Register ("isServiceExisted", "(Landroid/content/Context;Ljava/lang/String;)Landroid/content/ComponentName;", "")]
		public static unsafe global::Android.Content.ComponentName IsServiceExisted (global::Android.Content.Context p0, string p1)
		{
			// Static method IDs come from GetStaticMethodID; an ID from GetMethodID would not be
			// valid for CallStaticObjectMethod.
			if (id_isServiceExisted_Landroid_content_Context_Ljava_lang_String_ == IntPtr.Zero)
				id_isServiceExisted_Landroid_content_Context_Ljava_lang_String_ = JNIEnv.GetStaticMethodID (class_ref, "isServiceExisted", "(Landroid/content/Context;Ljava/lang/String;)Landroid/content/ComponentName;");
			IntPtr native_p1 = JNIEnv.NewString (p1);
			try {
				JValue* __args = stackalloc JValue [2];
				__args [0] = new JValue (p0);
				__args [1] = new JValue (native_p1);
				// The returned object reference is a local reference owned by this caller.
				// TransferLocalRef lets the ComponentName wrapper take it over instead of leaving
				// it for the caller to delete.
				global::Android.Content.ComponentName __ret = global::Java.Lang.Object.GetObject<global::Android.Content.ComponentName> (JNIEnv.CallStaticObjectMethod  (class_ref, id_isServiceExisted_Landroid_content_Context_Ljava_lang_String_, __args), JniHandleOwnership.TransferLocalRef);
				return __ret;
			} finally {
				// Deletes only the temporary string; the reference behind the returned
				// ComponentName now belongs to the wrapper and must not be freed here.
				JNIEnv.DeleteLocalRef (native_p1);
			}
		}
	}
}
