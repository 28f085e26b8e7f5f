/*
 * Base request for fixed data, typed once at construction; Initialize and PutProgress default to
 * no-ops, while Complete and SetError must be implemented.
 */
namespace TaldaNix.Data.Fixed {
	public abstract class FixedDataRequest {
		public readonly FixedDataType Type;

		public bool IsCanceled { get; protected set; }

		public virtual void Initialize(int expectedCount) {}
		public virtual void PutProgress(int percent) {}

		public abstract void Complete();
		public abstract void SetError(string text);

		protected FixedDataRequest(FixedDataType type) {
			Type = type;
		}
	}
}
