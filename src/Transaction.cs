/*
 * Defines protobuf-net contracts for a collection of transactions, each carrying plate data, lane,
 * vehicle type and a list of images. Utils converts message bytes to a TransactionCollection and
 * back, downloads an image as base64 text, decodes base64 into an image file, and copies a file to
 * a remote host over SCP before deleting it locally. Every Utils method except Serialize swallows
 * errors. Deserialize then returns null, GetImageContent returns an empty string and CopyFile
 * gives no signal, so callers must check results where there are any.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using ProtoBuf;
using Tamir.SharpSsh;

namespace SyncDataloggerTime
{
    [Serializable, ProtoContract(Name = @"Transaction")]
    public class Transaction : IExtensible
    {
        private string _id;
        private string _plate;
        private string _recPlate;
        private string _starttime;
        private int _laneid;
        private int _vehType;
        /// <summary>
        /// Field numbers are the wire identity of each member, so renumbering breaks reading of
        /// bytes written earlier; IsRequired makes protobuf-net write these fields even when they
        /// hold default values.
        /// </summary>
        [ProtoMember(1, IsRequired = true, Name = @"id", DataFormat = DataFormat.Default)]
        public string id
        {
            get { return _id; }
            set { _id = value; }
        }

        [ProtoMember(2, IsRequired = true, Name = @"plate", DataFormat = DataFormat.Default)]
        public string plate
        {
            get { return _plate; }
            set { _plate = value; }
        }

        [ProtoMember(3, IsRequired = true, Name = @"recPlate", DataFormat = DataFormat.Default)]
        public string recPlate
        {
            get { return _recPlate; }
            set { _recPlate = value; }
        }

        [ProtoMember(4, IsRequired = true, Name = @"starttime", DataFormat = DataFormat.Default)]
        public string starttime
        {
            get { return _starttime; }
            set { _starttime = value; }
        }

        /// <summary>
        /// ZigZag encoding keeps small negative values short on the wire; a peer reading fields 5
        /// and 6 as plain int32 would decode different numbers.
        /// </summary>
        [ProtoMember(5, IsRequired = true, Name = @"laneid", DataFormat = DataFormat.ZigZag)]
        public int laneid
        {
            get { return _laneid; }
            set { _laneid = value; }
        }

        [ProtoMember(6, IsRequired = true, Name = @"vehType", DataFormat = DataFormat.ZigZag)]
        public int vehType
        {
            get { return _vehType; }
            set { _vehType = value; }
        }

        /// <summary>
        /// This list is get-only, so protobuf-net adds decoded items to this existing instance and
        /// the property is never null.
        /// </summary>
        private readonly List<ImageInfo> _plateImageUrl = new List<ImageInfo>();
        [ProtoMember(7, Name = @"plateImageUrl", DataFormat = DataFormat.Default)]
        public List<ImageInfo> plateImageUrl
        {
            get { return _plateImageUrl; }
        }

        /// <summary>
        /// Holds fields with unknown numbers so they survive a deserialize-then-serialize round
        /// trip.
        /// </summary>
        IExtension extensionObject;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
    }

    [Serializable, ProtoContract(Name = @"ImageInfo")]
    public class ImageInfo : IExtensible
    {
        private string _Name = "";
        /// <summary>
        /// These fields are optional with a DefaultValue, so a value equal to the default (empty
        /// text or 0) is not written, and a missing field reads back as that default.
        /// </summary>
        [ProtoMember(1, IsRequired = false, Name = @"Name", DataFormat = DataFormat.Default), DefaultValue("")]
        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        private int _Type = 0;
        [ProtoMember(2, IsRequired = false, Name = @"Type", DataFormat = DataFormat.ZigZag), DefaultValue(default(int))]
        public int Type
        {
            get { return _Type; }
            set { _Type = value; }
        }

        private string _Content = "";
        [ProtoMember(3, IsRequired = false, Name = @"Content", DataFormat = DataFormat.Default), DefaultValue("")]
        public string Content
        {
            get { return _Content; }
            set { _Content = value; }
        }
        IExtension extensionObject;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
    }

    [Serializable, ProtoContract(Name = @"TransactionCollection")]
    public class TransactionCollection : IExtensible
    {
        /// <summary>
        /// This is the root type: Deserialize always reads message bytes as this type, with each
        /// transaction in field 1.
        /// </summary>
        private readonly List<global::SyncDataloggerTime.Transaction> _transactionList = new List<global::SyncDataloggerTime.Transaction>();
        [ProtoMember(1, Name = @"transactionList", DataFormat = DataFormat.Default)]
        public List<global::SyncDataloggerTime.Transaction> transactionList
        {
            get { return _transactionList; }
        }

        IExtension extensionObject;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
    }

    public class Utils
    {
        private static Logger logger = LogManager.GetLogger(typeof(Utils));

        public static TransactionCollection Deserialize(byte[] body)
        {
            try
            {
                using (var ms = new MemoryStream(body))
                {
                    // Malformed bytes, or a null body (MemoryStream rejects null), both return
                    // null, and callers cannot tell which happened.
                    return Serializer.Deserialize<TransactionCollection>(ms);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Unlike the other helpers, this one lets exceptions through; body must be a type
        /// protobuf-net can serialize, such as the contracts above.
        /// </summary>
        public static byte[] Serialize(object body)
        {
            using (var msClient = new MemoryStream())
            {
                Serializer.Serialize(msClient, body);
                msClient.Position = 0;
                return msClient.ToArray();
            }
        }

        public static string GetImageContent(string imageUrl)
        {
            string result = string.Empty;
            try
            {
                // WebClientEx caps each request at 2000 ms; a timeout or any other error leaves
                // result empty.
                using (var client = new WebClientEx())
                {
                    byte[] buff = client.DownloadData(imageUrl);
                    // Base64 turns every 3 bytes into 4 characters, so a 30-byte image becomes 40
                    // characters.
                    result = System.Convert.ToBase64String(buff);
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        public static string Base64ToImage(string base64String, string fileName, string rootPath)
        {
            string result = string.Empty;

            try
            {
                // Invalid base64, or bytes that System.Drawing cannot read as an image, throw here
                // and the method returns an empty string.
                Byte[] bitmapData = Convert.FromBase64String(base64String);
                Image Image;
                using (MemoryStream ms = new MemoryStream(bitmapData, 0, bitmapData.Length))
                {
                    ms.Write(bitmapData, 0, bitmapData.Length);
                    Image = System.Drawing.Image.FromStream(ms);

                    //save
                    System.IO.Directory.CreateDirectory(rootPath);
                    result = Path.Combine(rootPath, fileName);
                    // result already holds the path at this point, so if Save throws the method
                    // still returns that path.
                    Image.Save(result);
                    Image.Dispose();

                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Copies the file over SCP and then deletes the local copy. The local copy stays when the
        /// connection or the copy fails.
        /// </summary>
        public static void CopyFile(string file, string host, string user, string password, string path)
        {
            try
            {
                Scp scp = new Scp(host, user, password);
                try
                {
                    scp.Connect();

                    // If Connect returns but the session is not connected, nothing is copied and
                    // no error is raised.
                    if (scp.Connected)
                    {
                        scp.To(file, path);
                        logger.Info(string.Format("Copy file name {0} to Server : {1} --> Done", file, path));
                        File.Delete(file);
                    }
                }
                finally
                {
                    // Close runs whether or not the copy succeeded, and the outer catch drops any
                    // error, including one from Close.
                    scp.Close();
                }
            }
            catch (Exception)
            {
            }
        }
    }

    class WebClientEx : WebClient
    {
        protected override WebRequest GetWebRequest(Uri uri)
        {
            var result = base.GetWebRequest(uri);
            // WebRequest.Timeout is in milliseconds, so each request made through this client gets
            // 2 seconds.
            result.Timeout = 2000;
            return result;
        }
    }
}
