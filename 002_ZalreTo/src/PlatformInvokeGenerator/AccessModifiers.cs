namespace PlatformInvokeGenerator
{
	/// <summary>
	/// Access modifiers of to be done platform invokes
	/// </summary>
	internal enum AccessModifiers
	{
		/// <summary>
		/// Public is first and therefore the default value, 0.
		/// </summary>
		Public,
		Protected,
		Internal,
		Private,
		ProtectedInternal,
		PrivateProtected
	}
}
