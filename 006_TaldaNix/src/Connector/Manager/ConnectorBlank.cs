/*
 * Holds a ConnectorAttribute together with a reflected ConstructorInfo. Both are set once by the
 * constructor and can only be read from outside.
 */
using System;
using System.Reflection;

namespace TaldaNix.Connector.Manager {
	internal sealed class ConnectorBlank {
		public ConnectorAttribute Attribute { get; private set; }
		public ConstructorInfo Constructor { get; private set; }

		public ConnectorBlank(ConnectorAttribute attribute, ConstructorInfo constructor) {
			this.Attribute = attribute;
			this.Constructor = constructor;
		}
	}
}
