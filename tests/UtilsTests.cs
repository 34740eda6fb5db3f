/*
 * Tests the Utils helpers and HttpClient.GetPlateInfo against small local fixtures. These are PNGs
 * drawn in memory, loopback servers from Lane.Serve, an SSH account on localhost, and PlateService
 * answering as the recognition service. Most tests check a success path and then the value a
 * helper gives when its input or server is bad, which is null or an empty string.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Renci.SshNet;
using SyncDataloggerTime;
using SyncDataloggerTime.Stubs;
using Xunit;

namespace SyncDataloggerTime.Tests
{
    public class UtilsTests
    {
        /// <summary>
        /// Encodes a blank bitmap of the given size as PNG bytes, so decoders and PlateService can
        /// read the dimensions back.
        /// </summary>
        static byte[] Png(int width, int height)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        static Transaction NewTransaction(string id, int laneid)
        {
            // Every field except id and laneid is fixed, so the round trip can compare all of
            // them.
            return new Transaction() { id = id, plate = "51A123", recPlate = "51A128", starttime = "2026-12-13 08:00:00", laneid = laneid, vehType = 2 };
        }

        [Fact]
        public void TransactionBatchRoundTripsAndCorruptBodyGivesNull()
        {
            var batch = new TransactionCollection();
            // A negative laneid makes the round trip cover signed values. Only the first
            // transaction carries an image, which has Type -1.
            batch.transactionList.Add(NewTransaction("t1", -7));
            batch.transactionList.Add(NewTransaction("t2", 4));
            batch.transactionList[0].plateImageUrl.Add(new ImageInfo() { Name = "plate.jpg", Type = -1, Content = "AAEC" });

            // The fields are compared afterwards as arrays of values rather than as whole objects.
            TransactionCollection back = Utils.Deserialize(Utils.Serialize(batch));

            Assert.Equal(2, back.transactionList.Count);
            for (int i = 0; i < 2; i++)
            {
                Transaction want = batch.transactionList[i], got = back.transactionList[i];
                Assert.Equal(new object[] { want.id, want.plate, want.recPlate, want.starttime, want.laneid, want.vehType },
                    new object[] { got.id, got.plate, got.recPlate, got.starttime, got.laneid, got.vehType });
            }
            ImageInfo image = Assert.Single(back.transactionList[0].plateImageUrl);
            Assert.Equal(new object[] { "plate.jpg", -1, "AAEC" }, new object[] { image.Name, image.Type, image.Content });
            // An image list that was never filled comes back empty, not null.
            Assert.Empty(back.transactionList[1].plateImageUrl);

            // Bytes that don't parse as a batch give null rather than an exception.
            Assert.Null(Utils.Deserialize(new byte[] { 0x0A, 0x05, 0x01 }));
        }

        [Fact]
        public void GetImageContentGivesBase64OfTheDownloadOrEmpty()
        {
            byte[] png = Png(4, 3);
            string root;
            using (Lane.Serve(request => png, out root))
            {
                Assert.Equal(Convert.ToBase64String(png), Utils.GetImageContent(root + "a.jpg"));
            }
            // Once the server is disposed, the same URL fails and GetImageContent gives an empty
            // string.
            Assert.Equal("", Utils.GetImageContent(root + "a.jpg"));
        }

        [Fact]
        public void Base64ToImageSavesIntoANewFolderOrGivesEmpty()
        {
            // Two missing folder levels under a new temp folder show that Base64ToImage creates
            // the folder path.
            string folder = Path.Combine(Directory.CreateTempSubdirectory().FullName, "new", "folder");
            string saved = Utils.Base64ToImage(Convert.ToBase64String(Png(5, 2)), "plate.png", folder);

            // The result is the full path of the saved file.
            Assert.Equal(Path.Combine(folder, "plate.png"), saved);
            using (var image = Image.FromFile(saved))
            {
                Assert.Equal(new Size(5, 2), image.Size);
            }
            // Text that isn't valid base64 gives an empty string and no file.
            Assert.Equal("", Utils.Base64ToImage("not base64!", "bad.png", folder));
        }

        [Fact]
        public void CopyFileUploadsOverScpAndDeletesTheLocalFile()
        {
            string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "upload.jpg");
            byte[] content = Png(3, 3);
            File.WriteAllBytes(file, content);
            // A new remote name under the lanecopy home keeps runs apart. The account must exist
            // on the local SSH server.
            string remote = "/home/lanecopy/" + Guid.NewGuid().ToString("N") + ".jpg";

            Utils.CopyFile(file, "127.0.0.1", "lanecopy", "lanecopy", remote);

            // The local file is gone after the upload. The remote copy, read back with SSH.NET,
            // matches it byte for byte.
            Assert.False(File.Exists(file));
            using (var client = new ScpClient("127.0.0.1", "lanecopy", "lanecopy"))
            using (var stream = new MemoryStream())
            {
                client.Connect();
                client.Download(remote, stream);
                Assert.Equal(content, stream.ToArray());
            }
        }

        [Fact]
        public void GetPlateInfoParsesTheServiceReplyOrGivesNull()
        {
            byte[] small = Png(4, 3), large = Png(8, 5);
            string images, service;
            // One server returns the small or the large PNG by path. The other answers through
            // PlateService, which echoes the name as the plate and the image size as the box.
            using (Lane.Serve(request => request.Url.AbsolutePath == "/small.png" ? small : large, out images))
            using (Lane.Serve(PlateService.Answer, out service))
            {
                ResponseMsg first = HttpClient.GetPlateInfo(service, "51A123", Utils.GetImageContent(images + "small.png"));
                ResponseMsg second = HttpClient.GetPlateInfo(service, "30K999", Utils.GetImageContent(images + "large.png"));

                // The 4-by-3 image gives a box from (0,0) to (4,3), and the 8-by-5 image gives
                // Xmax 8 and Ymax 5, all as doubles.
                Assert.Equal(new object[] { "51A123", 0.0, 4.0, 0.0, 3.0 }, new object[] { first.Plate, first.Xmin, first.Xmax, first.Ymin, first.Ymax });
                Assert.Equal(new object[] { "30K999", 8.0, 5.0 }, new object[] { second.Plate, second.Xmax, second.Ymax });
                Assert.True(first.DetectTime >= 0);
            }
            // With the service stopped, GetPlateInfo gives null.
            Assert.Null(HttpClient.GetPlateInfo(service, "51A123", Convert.ToBase64String(small)));
        }
    }
}
