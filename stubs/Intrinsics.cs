// Stand-in for System.Runtime.Intrinsics and System.Runtime.Intrinsics.X86, which Mono lacks:
// the vectors hold their double lanes as plain fields, and Sse2, Avx and Fma compute lane by lane
// in software, so IsSupported is true and every SIMD path of the program runs here.
using System;

namespace System.Runtime.Intrinsics {
	public struct Vector128<T> where T : struct {
		internal T e0, e1;
	}

	public struct Vector256<T> where T : struct {
		internal T e0, e1, e2, e3;
	}

	public static class Vector128 {
		public static Vector128<double> Create (double e0, double e1) => new Vector128<double> { e0 = e0, e1 = e1 };

		public static Vector128<double> Create (double value) => Create (value, value);

		public static T GetElement<T> (this Vector128<T> vector, int index) where T : struct {
			switch (index) {
				case 0: return vector.e0;
				case 1: return vector.e1;
				default: throw new ArgumentOutOfRangeException (nameof (index));
			}
		}
	}

	public static class Vector256 {
		public static Vector256<double> Create (double e0, double e1, double e2, double e3) => new Vector256<double> { e0 = e0, e1 = e1, e2 = e2, e3 = e3 };

		public static Vector256<double> Create (double value) => Create (value, value, value, value);

		public static T GetElement<T> (this Vector256<T> vector, int index) where T : struct {
			switch (index) {
				case 0: return vector.e0;
				case 1: return vector.e1;
				case 2: return vector.e2;
				case 3: return vector.e3;
				default: throw new ArgumentOutOfRangeException (nameof (index));
			}
		}
	}
}

namespace System.Runtime.Intrinsics.X86 {
	public static class Sse2 {
		public static bool IsSupported => true;

		public static Vector128<double> Add (Vector128<double> a, Vector128<double> b) => Vector128.Create (a.e0 + b.e0, a.e1 + b.e1);

		public static Vector128<double> Multiply (Vector128<double> a, Vector128<double> b) => Vector128.Create (a.e0 * b.e0, a.e1 * b.e1);
	}

	public static class Avx {
		public static bool IsSupported => true;

		public static Vector256<double> Multiply (Vector256<double> a, Vector256<double> b) => Vector256.Create (a.e0 * b.e0, a.e1 * b.e1, a.e2 * b.e2, a.e3 * b.e3);
	}

	public static class Fma {
		public static bool IsSupported => true;

		// a * b + c in each lane
		public static Vector128<double> MultiplyAdd (Vector128<double> a, Vector128<double> b, Vector128<double> c) => Vector128.Create (a.e0 * b.e0 + c.e0, a.e1 * b.e1 + c.e1);
	}
}
