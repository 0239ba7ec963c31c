/*
 * Converts polyeder objects to and from byte arrays in three encodings: protobuf, BinaryFormatter
 * alone, or BinaryFormatter followed by GZip. It also converts polyeder-to-int dictionaries
 * through protobuf, and fixed-count arrays of doubles or Guids through raw bytes. The static
 * constructor registers the public types of the polyeder's assembly with protobuf's default
 * runtime model before any method here runs. Every protobuf path depends on that registration.
 * GZip input is decompressed twice, once to measure its size and once to fill a buffer of exactly
 * that size.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Reflection;

namespace Dormebex.NUtilLibrary {
    public class DeserializeVarbinaryMax {

        /// <summary>
        /// Runs once, before the first use of any static member. Non-public types are skipped.
        /// Public structs, enums and interfaces are registered but get no members. For classes,
        /// each public read-write property and each public instance field is added by name, so the
        /// member list follows the order that reflection returns.
        /// </summary>
        static DeserializeVarbinaryMax() {
            Assembly assTModel = typeof( CBaseElementPolyeder ).Assembly;
            foreach( Type t in assTModel.GetTypes() ) {
                if( t.IsPublic == false ) {
                    continue;
                }

                ProtoBuf.Meta.MetaType mt = ProtoBuf.Meta.RuntimeTypeModel.Default.Add( t, true );
                if( t.IsClass == false ) {
                    continue;
                }

                foreach( PropertyInfo pi in t.GetProperties() ) {
                    if( pi.CanWrite == false || pi.CanRead == false ) {
                        continue;
                    }
                    // The match is by name, so an ordinary property named Item is skipped as well,
                    // not only an indexer.
                    if( pi.Name == "Item" ) { // Indexer COrientedPointList[int index] is not unind..
                        continue;
                    }
                    mt.Add( pi.Name );
                }
                ;
                // GetFields without flags returns only public fields. Static fields are skipped
                // because they hold no per-object data.
                foreach( FieldInfo fi in t.GetFields() ) {
                    if( fi.IsStatic ) {
                        continue;
                    }
                    mt.Add( fi.Name );
                }
            }
        }

        /// <summary>
        /// Counts the decompressed size by reading to the end in 1000-byte chunks, for example 2500
        /// bytes gives reads of 1000, 1000, 500 and then 0, returning 2500. The stream is used up
        /// afterwards, so the caller must open a new one to read the data itself.
        /// </summary>
        private static int StreamLength( GZipStream stream ) {
            int totalCount = 0;
            byte[] temp = new byte[1000];

            if( stream.CanSeek ) {
                stream.Seek( 0, SeekOrigin.Begin );
            }

            while( true ) {
                try {
                    int count = stream.Read( temp, 0, 1000 );
                    totalCount += count;
                    if( count == 0 ) {
                        return totalCount;
                    }
                }
                catch( Exception ) {
                    throw;
                }
            }
            ;
        }

        /// <summary>
        /// Maps a byte code to a format: 1 selects GZip and 2 selects protobuf. Any other value,
        /// including 0, throws. The uncompressed BinaryFormatter format can only be selected
        /// through the BinaryCompress overload.
        /// </summary>
        public static CBaseElementPolyeder DeserializePolyeder( byte[] picture , byte bDecompress ) {
            BinaryCompress compress = BinaryCompress.Default;
            switch( bDecompress ) {
                case 1:
                    compress = BinaryCompress.GZipStream;
                    break;
                case 2:
                    compress = BinaryCompress.ProtoBuf;
                    break;
                default:
                    throw new ArgumentException( "Invalid argument" , "bDecompress" );
            }
            return DeserializePolyeder( picture , compress );
        }

        /// <summary>
        /// Protobuf input is read directly with the registered model. GZip input is measured, then
        /// decompressed into a buffer and handed to BinaryFormatter. Any other value treats the
        /// bytes as plain BinaryFormatter data. If GZip input decompresses to zero bytes, no stream
        /// is created and the method returns null.
        /// </summary>
        public static CBaseElementPolyeder DeserializePolyeder( byte[] picture , BinaryCompress decompress ) {
            BinaryFormatter deserializer = new BinaryFormatter();
            MemoryStream memStreamTemp = null;
            CBaseElementPolyeder elemPolyeder = null;
            try {
                if( decompress == BinaryCompress.ProtoBuf ) {
                    using( MemoryStream ms = new MemoryStream( picture ) ) {
                        elemPolyeder = ProtoBuf.Serializer.Deserialize<CBaseElementPolyeder>( ms );
                    }
                }
                else {
                    if( decompress == BinaryCompress.GZipStream ) {
                        // First we have to determine the file length: 
                        int i_originalSize = 0;
                        using( MemoryStream memStream = new MemoryStream( picture ) ) {
                            // leaveOpen is true, so the GZip stream does not close memStream,
                            // which the outer using block disposes.
                            using( GZipStream zipStream = new GZipStream( memStream , CompressionMode.Decompress , true ) ) {
                                i_originalSize = StreamLength( zipStream );
                            }
                        }
                        if( i_originalSize > 0 ) {
                            byte[] tempArray;
                            using( MemoryStream memStream = new MemoryStream( picture ) ) {
                                using( GZipStream zipStream = new GZipStream( memStream , CompressionMode.Decompress , true ) ) {
                                    tempArray = new byte[i_originalSize];
                                    int read = 0;
                                    int count;
                                    // Read can return fewer bytes than requested, so the loop
                                    // continues until the buffer is full or the stream reports its
                                    // end.
                                    while( read < i_originalSize && ( count = zipStream.Read( tempArray , read , i_originalSize - read ) ) > 0 ) {
                                        read += count;
                                    }
                                }

                            }
                            // Then create a MemStream for the true decompressed Object...
                            memStreamTemp = new MemoryStream( tempArray );
                        }
                    }
                    else {
                        memStreamTemp = new MemoryStream( picture );
                    }
                    if( memStreamTemp != null )
                        elemPolyeder = (CBaseElementPolyeder)deserializer.Deserialize( memStreamTemp );
                }
            }
            catch( Exception ex ) {
                throw ex;
            }
            finally {
                // Runs on both success and failure, so the decompressed buffer's stream is closed
                // either way.
                if( memStreamTemp != null )
                    memStreamTemp.Close();
            }
            return elemPolyeder;
        }

        /// <summary>
        /// Depends on the static registration, so the polyeder keys must be of types that were
        /// registered from that assembly.
        /// </summary>
        public static Dictionary<CBaseElementPolyeder , int> DeserializePolyederColorDictionary( byte[] polyedersWithColors ) {
            Dictionary<CBaseElementPolyeder , int> polyedersWithColorsDictionary;
            using( MemoryStream ms = new MemoryStream( polyedersWithColors ) ) {
                polyedersWithColorsDictionary = ProtoBuf.Serializer.Deserialize<Dictionary<CBaseElementPolyeder , int>>( ms );
            }
            return polyedersWithColorsDictionary;
        }

        /// <summary>
        /// Produces the protobuf bytes that DeserializePolyederColorDictionary reads back.
        /// </summary>
        public static byte[] SerializePolyederColorDictionary( Dictionary<CBaseElementPolyeder , int> polyedersWithColors ) {
            byte[] serialized;
            using( MemoryStream ms = new MemoryStream() ) {
                ProtoBuf.Serializer.Serialize( ms , polyedersWithColors );
                serialized = ms.ToArray();
            }
            return serialized;
        }

        /// <summary>
        /// BinaryCompress.ProtoBuf gives protobuf bytes. GZipStream gives BinaryFormatter bytes
        /// compressed with GZip. Any other value returns the BinaryFormatter bytes uncompressed,
        /// which matches the plain branch of DeserializePolyeder.
        /// </summary>
        public static byte[] SerializePolyeder( CBaseElementPolyeder basepolyeder , BinaryCompress compress ) {
            byte[] retval = null;
            if( compress == BinaryCompress.ProtoBuf ) {
                try {
                    using( MemoryStream ms = new MemoryStream() ) {
                        ProtoBuf.Serializer.Serialize( ms , basepolyeder );
                        retval = ms.ToArray();
                    }
                }
                catch( Exception ) {
                    throw;
                }
                finally {
                }
            }
            else {
                // Format containing the information
                MemoryStream memStream = new MemoryStream();
                try {
                    BinaryFormatter serializer = new BinaryFormatter();

                    serializer.Serialize( memStream , basepolyeder );
                    retval = new byte[Convert.ToInt32( memStream.Length )];

                    retval = memStream.ToArray();

                    if( compress == BinaryCompress.GZipStream ) {
                        using( MemoryStream memoryOut = new MemoryStream() ) {
                            // Now compress it!
                            using( GZipStream zippedStream = new GZipStream( memoryOut , CompressionMode.Compress , true ) ) {
                                // The GZip stream is disposed when the inner using block ends,
                                // which writes its final block into memoryOut. Only after that
                                // does memoryOut hold the complete compressed data that is copied
                                // below.
                                zippedStream.Write( retval , 0 , retval.Length );
                            }
                            retval = new byte[Convert.ToInt32( memoryOut.Length )];
                            // Writing left the position at the end, so it is rewound before the
                            // copy. A single Read can fetch all the bytes because memoryOut is a
                            // MemoryStream.
                            memoryOut.Position = 0;
                            memoryOut.Read( retval , 0 , Convert.ToInt32( memoryOut.Length ) );
                        }
                    }
                }
                catch( Exception e ) {
                    throw e;
                }
                finally {
                    memStream.Close();
                }
            }
            return retval;
        }

        public static double[] DeserializeMatrix( byte[] matrix ) {
            // A matrix is stored as 16 consecutive doubles, that is 128 bytes.
            return DeserializeDoubleArray( matrix , 16 );
        }

        /// <summary>
        /// Deserializes an array of doubles (the array is deserialized in the same way as in DeserializeMatrix)
        /// Three examples are Bounds3D and ArrowDirection3D of a DetailInViewport3D object and GdlVectorizedToolAxis of a HotspotObject
        /// </summary>
        /// <param name="doubleArray">the serialized double array</param>
        /// <param name="count">defines how many doubles should be deserialized from the array</param>
        /// <returns></returns>
        public static double[] DeserializeDoubleArray( byte[] doubleArray , int count ) {
            // Reads count doubles of 8 bytes each in BitConverter's machine byte order, which
            // mirrors SerializeDoubleArray. The input must hold at least count × 8 bytes, for
            // example 128 bytes for a matrix.
            MemoryStream memStream = null;
            double[] double_array = new double[count];
            try {
                memStream = new MemoryStream( doubleArray );
                byte[] b = new byte[8];
                for( int i = 0 ; i < count ; i++ ) {
                    memStream.Read( b , 0 , 8 );
                    double_array[i] = BitConverter.ToDouble( b , 0 );
                }
            }
            catch( SerializationException ) {
                throw;
            }
            finally {
                memStream.Close();
            }
            return double_array;
        }

        public static byte[] SerializeMatrix( double[] matrix ) {
            return SerializeDoubleArray( matrix , 16 );
        }

        /// <summary>
        /// Serializes an array of doubles (the serialization is made in the same way as in SerializeMatrix)
        /// 
        /// </summary>
        /// <param name="doubleArray">the array containing the double values</param>
        /// <param name="count">defines how many doubles will be metter from the array</param>
        /// <returns>the serialized array</returns>
        public static byte[] SerializeDoubleArray( double[] doubleArray , int count ) {
            // Writes the first count elements, 8 bytes each, so count 3 gives 24 bytes. If count
            // exceeds the array's length, indexing throws.
            MemoryStream memStream = new MemoryStream();
            byte[] dd_array;
            for( int i = 0 ; i < count ; i++ ) {
                dd_array = BitConverter.GetBytes( doubleArray[i] );
                memStream.Write( dd_array , 0 , dd_array.Length );
            }
            return memStream.ToArray();
        }


        /// <summary>
        /// Deserializes an array of guids (each guid is 16byte in size)
        /// </summary>
        /// <param name="guidArray">the serialized guid array</param>
        /// <param name="count">defines how many guids should be deserialized from the array</param>
        /// <returns></returns>
        public static Guid[] DeserializeGuidArray( byte[] guidArray , int count ) {
            // Each 16-byte slice becomes one Guid through the Guid(byte[]) constructor, so the
            // input must hold at least count × 16 bytes. The stream is opened as not writable,
            // which makes it a read-only view of the input.
            MemoryStream memStream = null;
            Guid[] guid_array = new Guid[count];
            int GUID_SIZE = 16;
            byte[] b_temp = new byte[GUID_SIZE];
            try {
                memStream = new MemoryStream( guidArray , false );
                for( int i = 0 ; i < count ; i++ ) {
                    memStream.Read( b_temp , 0 , GUID_SIZE );
                    guid_array[i] = new Guid( b_temp );
                }
            }
            catch( SerializationException ) {
                throw;
            }
            finally {
                memStream.Close();
            }
            return guid_array;
        }
    }
}
