/*
 * Tests receiving, viewing, sending and cleaning up photo attachments. Photo builds test images
 * with SkiaSharp. ReceiveAndViewPhoto has the other phone send a JPEG, loads the conversation and
 * views the photo, which starts a download that ends in DownloadPhotoCompletedHandler. Downloaded
 * photos are stored encrypted under the key StorageKey builds. Sending runs the chosen image
 * through the photo resizer and checks the size, format and dimensions the server receives.
 */
using System;
using System.IO;
using SkiaSharp;
using SolnoRen.BOL;
using SolnoRen.BOL.Interfaces;
using SolnoRen.BOL.Messages;
using SolnoRen.BOL.User;
using SolnoRen.Models.Messages;
using SolnoRen.Utility;
using SolnoRen.ViewModels.DataContracts;
using SolnoRen.ViewModels.Messages;
using WelriTor.Class_Library;
using Xunit;

namespace SolnoRen.Tests.Jobs
{
    public class PhotoJobTests
    {
        /// <summary>
        /// A photo-like picture: smooth colours with grain.
        /// </summary>
        private static byte[] Photo(int width, int height, SKEncodedImageFormat format)
        {
            // The fixed seed 7 makes the grain, and so the encoded bytes, the same on every call.
            Random random = new Random(7);
            using (SKBitmap bitmap = new SKBitmap(width, height))
            {
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        // Red rises across the width and green down the height, e.g. x = 60 of 120
                        // gives 60*255/120 = 127, while blue is random grain.
                        bitmap.SetPixel(x, y, new SKColor((byte)(x * 255 / width), (byte)(y * 255 / height), (byte)random.Next(256)));
                    }
                }
                // Encodes at quality 95 in the format asked for.
                using (SKData data = bitmap.Encode(format, 95))
                {
                    return data.ToArray();
                }
            }
        }

        private static string StorageKey(long messageId)
        {
            // Message id 42, for example, gives "BINARYATTACHMENT_42_Image_1".
            return "BINARYATTACHMENT_" + messageId + "_Image_1";
        }

        /// <summary>
        /// The other phone sends a photo; the Conversation page shows it and the user views it,
        /// which downloads it. Returns the photo as sent.
        /// </summary>
        private static string ReceiveAndViewPhoto(OtherPhone sender, out ConversationViewModel conversation, out long id)
        {
            string photo = Convert.ToBase64String(Photo(120, 80, SKEncodedImageFormat.Jpeg));
            // The photo is sent with empty text and delete-on-read "0".
            long messageId = sender.SendTo(Me.MembershipToken, "", "0", "image/jpeg", photo);
            TestSetup.WaitUntil(() => Me.ServerMessage(messageId).Status == "Delivered");
            ConversationViewModel opened = Me.OpenConversation(sender.MembershipToken);
            MessageIdModel downloaded = null;
            // The handler is attached before any loading starts, so the download's completion
            // cannot be missed.
            opened.DownloadPhotoCompletedHandler += messageIdModel => downloaded = messageIdModel;
            TestSetup.OnUi(() => opened.LoadMessages());
            TestSetup.WaitUntil(() => opened.Messages.Count == 1);

            // The first view starts the download, so the attachment is not ready yet.
            TestSetup.OnUi(() => opened.ViewPhoto(opened.Messages[0]));
            Assert.False(opened.CurrentAttachment.is_attachment_ready);
            // The download is finished once the handler reports this message's id.
            TestSetup.WaitUntil(() => downloaded != null && downloaded.id == messageId);

            conversation = opened;
            id = messageId;
            return photo;
        }

        [Fact]
        public void ViewAReceivedPhoto()
        {
            Me.SignUpAndStart();
            OtherPhone olive = OtherPhone.Create("Olive", true);
            Me.AddFriend(olive);
            ConversationViewModel conversation;
            long id;

            string photo = ReceiveAndViewPhoto(olive, out conversation, out id);

            // After the download the message shows the status "Ready".
            Assert.Equal("Ready", conversation.Messages[0].binary_message_status);
            // Viewing again now shows the downloaded photo.
            TestSetup.OnUi(() => conversation.ViewPhoto(conversation.Messages[0]));
            Assert.Equal(photo, conversation.CurrentAttachment.binary_message);
            // The stored copy is AES-encrypted with the account's salt-seed key, so it differs
            // from the photo but decrypts back to it.
            string storedPhoto = IsolatedStorageHelper.GetObjectFromFile<BinaryAttachmentModel>(StorageKey(id)).binary_message;
            Assert.NotEqual(photo, storedPhoto);
            Assert.Equal(photo, EncryptionHelper.Instance(Account.GetEncryptionSaltSeed()).AesDecrypt(storedPhoto));
            TestSetup.OnUi(() => conversation.Dispose());
        }

        [Fact]
        public void SendAPhotoShrunkByThePhotoResizer()
        {
            Me.SignUpAndStart();
            OtherPhone olive = OtherPhone.Create("Olive", true);
            Me.AddFriend(olive);
            ConversationViewModel conversation = Me.OpenConversation(olive.MembershipToken);
            byte[] processed = null;
            conversation.ProcessPhotoCompletedHandler += processedImageBytes => processed = processedImageBytes;

            // As the Conversation page does with a chosen photo, then with its send button.
            TestSetup.OnUi(() =>
            {
                // The resizer class is loaded by type name from the WelriTor assembly.
                IPhotoResizer photoResizer = (IPhotoResizer)Activator.CreateInstance(Type.GetType("WelriTor.Class_Library.Utility.PhotoResizer, WelriTor"));
                using (MemoryStream chosenPhoto = new MemoryStream(Photo(2400, 1600, SKEncodedImageFormat.Png)))
                {
                    // ResizePhoto reports its result through ProcessPhotoCompletedHandler, and the
                    // next line relies on processed already being set.
                    conversation.ResizePhoto(chosenPhoto, photoResizer);
                }
                conversation.MessageToSend = new ConversationMessageViewModel { message = "", binary_message = Convert.ToBase64String(processed), binary_mimetype = "image/jpeg" };
                conversation.SendMessage();
            });
            TestSetup.WaitUntil(() => conversation.Messages.Count == 1 && conversation.Messages[0].id > 0);

            byte[] uploaded = Convert.FromBase64String(Me.ServerMessage(conversation.Messages[0].id).BinaryMessage);
            // The upload must fit within MaxUploadPhotoSize. It must be a JPEG scaled to
            // MaxUploadPhotoWidth with the 3:2 ratio kept; a width of 600, for example, gives
            // 600*1600/2400 = 400.
            Assert.True(uploaded.Length <= AppSettings.MaxUploadPhotoSize);
            using (SKCodec codec = SKCodec.Create(new MemoryStream(uploaded)))
            {
                Assert.Equal(SKEncodedImageFormat.Jpeg, codec.EncodedFormat);
                Assert.Equal(AppSettings.MaxUploadPhotoWidth, codec.Info.Width);
                Assert.Equal(AppSettings.MaxUploadPhotoWidth * 1600 / 2400, codec.Info.Height);
            }
            TestSetup.OnUi(() => conversation.Dispose());
        }

        [Fact]
        public void AfterLoggingInAgainTheSweepDeletesAPhotoWhoseConversationWasDeleted()
        {
            Me.SignUpAndStart();
            string username = Account.GetCurrentAccount().username;
            // Logging out, then logging in with the password and running Init, makes the app start
            // from a login rather than a new sign-up.
            TestSetup.OnUi(() => AppManager.Logout());
            Account.Login(AppSettings.ApiKey, username, Me.PASSWORD, null);
            TestSetup.OnUi(() => AppManager.Init());
            OtherPhone olive = OtherPhone.Create("Olive", true);
            Me.AddFriend(olive);
            ConversationViewModel conversation;
            long id;
            ReceiveAndViewPhoto(olive, out conversation, out id);
            TestSetup.OnUi(() => conversation.Dispose());
            // Viewing the photo has left its encrypted copy in storage.
            Assert.NotNull(IsolatedStorageHelper.GetObjectFromFile<BinaryAttachmentModel>(StorageKey(id)));

            Assert.True(Message.DeleteAllServerMessagesForFriend(olive.MembershipToken));

            // After the conversation is deleted, the sweep must remove the stored photo; 45 is the
            // wait limit.
            TestSetup.WaitUntil(() => IsolatedStorageHelper.GetObjectFromFile<BinaryAttachmentModel>(StorageKey(id)) == null, 45);
        }
    }
}
