/*
 * Makes independent copies of data. The two vector methods build new arrays of 256-bit and 128-bit
 * double vectors by re-creating each vector from its lanes, handling the two inputs separately so
 * one may be null while the other is copied. C_DeepClone copies any object graph by serializing it
 * to an in-memory stream and reading it back.
 */
using System.IO;
using System.Runtime.Intrinsics;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;

using System.Management;

namespace game_01
{
	public static class ObjectExtension
	{
        /// <summary>
        /// Returns a tuple of fresh arrays with the same lengths and lane values. For example, a
        /// 3-element c256 gives a new 3-element array whose vectors each hold the same four
        /// doubles.
        /// </summary>
        public static (Vector256<double>[] c256, Vector128<double>[] c128) Deep_vec_ary1_64(Vector256<double>[] c256, Vector128<double>[] c128)
        {
            Vector256<double>[] a = null;
            // A null input array stays null in the result rather than becoming an empty array.
            if (c256 != null)
            {
                a = new Vector256<double>[c256.Length];
                for (int i = 0; i < c256.Length; i++)
                {
                    // do not call constructor, just initialize
                    a[i] = Vector256.Create(c256[i].GetElement(0), c256[i].GetElement(1),
                        c256[i].GetElement(2), c256[i].GetElement(3));
                }
            }

            Vector128<double>[] b = null;
            if (c128 != null)
            {
                b = new Vector128<double>[c128.Length];
                for (int i = 0; i < c128.Length; i++)
                {
                    b[i] = Vector128.Create(c128[i].GetElement(0), c128[i].GetElement(1));// do not call constructor, just initialize
                }
            }
            return (a, b);
        }

        /// <summary>
        /// Copies jagged arrays row by row, keeping each row's own length.
        /// </summary>
        public static (Vector256<double>[][] c256, Vector128<double>[][] c128) Deep_vec_ary2_64(Vector256<double>[][] c256, Vector128<double>[][] c128)
        {
            Vector256<double>[][] a = null;
            if (c256 != null)
            {
                a = new Vector256<double>[c256.Length][];
                for (int i = 0; i < c256.Length; i++)
                {
                    // A null row is skipped, so the matching slot in the new outer array keeps its
                    // default of null and the copy mirrors the source's shape.
                    if (c256[i] != null)
                    {
                        a[i] = new Vector256<double>[c256[i].Length];
                        for (int j = 0; j < c256[i].Length; j++)
                        {
                            // do not call constructor, just initialize
                            a[i][j] = Vector256.Create(c256[i][j].GetElement(0), c256[i][j].GetElement(1),
                                c256[i][j].GetElement(2), c256[i][j].GetElement(3));
                        }
                    }
                }
            }

            Vector128<double>[][] b = null;
            if (c128 != null)
            {
                b = new Vector128<double>[c128.Length][];
                for (int i = 0; i < c128.Length; i++)
                {
                    if (c128[i] != null)
                    {
                        b[i] = new Vector128<double>[c128[i].Length];
                        for (int j = 0; j < c128[i].Length; j++)
                        {
                            b[i][j] = Vector128.Create(c128[i][j].GetElement(0), c128[i][j].GetElement(1));// do not call constructor, just initialize
                        }
                    }
                }
            }
            return (a, b);
        } // public static (Vector256<double>[][] c256, Vector128<double>[][] c128) Deep_vec_ary2_64(Vector256<double>[][] c256, Vector128<double>[][] c128)


        /// <summary>
        /// The returned object shares no references with src, because it is rebuilt entirely from
        /// serialized bytes.
        /// </summary>
        public static T C_DeepClone<T>(this T src)  // Extension 1) .스태틱 클래스에 엑스텐션매서드 선언 2) 스태틱클래스안에 엑스텐드메서드 정의 3) 엑스텐드메서드 안에 라이플레이션변수는 선언할때 this 씀.
        {
            using (MemoryStream aStream = new MemoryStream())
            {
                BinaryFormatter aBinaryFormatter = new BinaryFormatter();
                aBinaryFormatter.Serialize(aStream, src);  // src(원본 객체는 [Serlalizable] 애트리뷰트가 붙어 있어야 함!!
                // The stream must be rewound after writing; otherwise deserialization would start
                // at the end and find no data.
                aStream.Seek(0, SeekOrigin.Begin);
                return (T)aBinaryFormatter.Deserialize(aStream);
            }   // using
        }
    }   // public static class 
}   // namespace
