/*
 * Round-trips connector XML through ObjectToXmlSerializer. The first test builds an authorize
 * request with SetAuthorize, serializes it and reads it back field by field. It then deserializes
 * a backend answer and sends its Authorize part once more through SerializeObject and
 * DeserializeToAuthorization, as the part is handed to the desk. The second test checks that XML
 * without the expected namespace, null input and truncated XML each come back as null.
 */
using PelbeLia;
using Xunit;

namespace CheckIn.Tests
{
    public class MessageTests
    {
        private readonly ObjectToXmlSerializer serializer = new ObjectToXmlSerializer();

        [Fact]
        public void AuthorizeRequestAndAnswerRoundTrip()
        {
            // The request as the service builds it when a card is presented.
            var request = new Zaldetor { Hash = "abc123" };
            request.SetAuthorize("04A1B2C3", null);
            // Mode is set on the Authorize part that SetAuthorize created, so SetAuthorize has to
            // run first.
            request.Authorize.Mode = "implicit";

            string xml = serializer.SerializeZaldetor(request);
            // The XML declaration has to name utf-8.
            Assert.Contains("encoding=\"utf-8\"", xml);
            Assert.Contains("<authorize mode=\"implicit\">", xml);

            Zaldetor sent = serializer.DeserializeZaldetor(xml);
            // Request is compared with whatever value the request object carries, since the test
            // never sets it.
            Assert.Equal(request.Request, sent.Request);
            Assert.Equal("abc123", sent.Hash);
            Assert.Equal("04A1B2C3", sent.Authorize.CardId);
            Assert.Equal("implicit", sent.Authorize.Mode);

            // The backend's answer, and the authorize part handed on to the desk over the pipe.
            string answer =
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                "<zaldetor xmlns=\"https://www.evbetor.de/zaldetor/connector/1.0\" request=\"" + sent.Request + "\">" +
                "<authorize mode=\"implicit\" status=\"granted\" type=\"checkIn\">" +
                "<carduid>04A1B2C3</carduid><transId>77</transId>" +
                "<customer><firstname>Erika</firstname><lastname>Mustermann</lastname>" +
                "<company><name>Studio Nord</name></company><image renew=\"false\">QUJD</image></customer>" +
                "<message>Willkommen</message></authorize></zaldetor>";

            Zaldetor response = serializer.DeserializeZaldetor(answer);
            // Serializing and deserializing again checks that the Authorize part stands on its own
            // outside the zaldetor element.
            Authorize desk = serializer.DeserializeToAuthorization(serializer.SerializeObject(response.Authorize));

            Assert.Equal("granted", desk.State);
            Assert.Equal("checkIn", desk.Type);
            // The answer has no repeated attribute, so Repeated stays null.
            Assert.Null(desk.Repeated);
            Assert.Equal("77", desk.TransactionId);
            Assert.Equal("Erika", desk.User.Firstname);
            Assert.Equal("Studio Nord", desk.User.Company.name);
            Assert.Equal("QUJD", desk.User.Image.Data);
            Assert.Equal("false", desk.User.Image.Renew);
            Assert.Equal("Willkommen", desk.Message);
        }

        [Fact]
        public void AnswerInAnotherNamespaceOrBrokenGivesNull()
        {
            // The zaldetor element has no xmlns, unlike the answer above, and the result is null.
            Assert.Null(serializer.DeserializeZaldetor("<zaldetor><authorize status=\"granted\"/></zaldetor>"));
            Assert.Null(serializer.DeserializeZaldetor(null));
            Assert.Null(serializer.DeserializeToAuthorization("<authorize"));
        }
    }
}
