/*
 * Pairs a type with the type that replaces it, both fixed at construction.
 */
using System;



namespace IURLDLPlugins
{
	public class TypeReplacement
	{
		public Type UpgradeType { get; private set; }

		public Type ReplacedType { get; private set; }

		public TypeReplacement(Type upType, Type repType)
		{
			UpgradeType = upType;
			ReplacedType = repType;
		}
	}
}
