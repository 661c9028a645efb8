using Xunit;

namespace webSocketDrv.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void unknownPrefixIsAnsweredOnTheSameConnection()
        {
            using Driver driver = new Driver();
            Assert.Equal("None of the prefixes received", driver.send("xx"));
            Assert.Equal("None of the prefixes received", driver.send("hello"));
        }

        [Fact]
        public void displayShowsTwoAlignedLinesInUpperCase()
        {
            using Driver driver = new Driver();
            Assert.Equal("OK", driver.send("cdDT~l~Καλημέρα σας~r~12.50"));
            // The bytes ahead of the first ESC U come out raw. Each line is then padded to 20
            // characters, l on the left and r on the right, and upper-cased with its Greek accents
            // kept.
            Assert.Equal("1B-52-0D-1B-74-2F", Driver.next(driver.display));
            Assert.Equal("line 1 [ΚΑΛΗΜΈΡΑ ΣΑΣ        ]", Driver.next(driver.display));
            Assert.Equal("line 2 [               12.50]", Driver.next(driver.display));
            Assert.Equal("OK", driver.send("cdDT~r~a long text that is cut~l~total"));
            Assert.Equal("line 1 [A LONG TEXT THAT IS ]", Driver.next(driver.display));
            Assert.Equal("line 2 [TOTAL               ]", Driver.next(driver.display));
        }

        /// <summary>
        /// ELICOM's weight goes out as packed digits, so 1250 is padded to 001250, sent as the
        /// bytes 00 12 50 and read back as six digits.
        /// </summary>
        [Theory]
        [InlineData("ELZAB", "01.250", "01.250")]
        [InlineData("TEM", "1.250", "1.250")]
        [InlineData("ELICOM", "1250", "001250")]
        public void scaleReplyIsTheWeightShown(string scaleType, string weight, string reply)
        {
            using Driver driver = new Driver(scaleType, weight);
            Assert.Equal(reply, driver.send("scGW"));
        }

        [Fact]
        public void scaleReplyWithoutItsMarkerIsNoWeight()
        {
            using Driver driver = new Driver();
            driver.scale.fault = "marker wrong";
            Assert.Equal("ERROR: Δεν υπάρχει επικοινωνία με την ζυγαριά", driver.send("scGW"));
        }

        /// <summary>
        /// A description over 18 characters spills its characters 19 to 36 into the next field,
        /// replacing the blank one, and the rest is dropped. A / inside a field becomes \ because /
        /// ends each field.
        /// </summary>
        [Theory]
        [InlineData("cr11~3", "1/3/")]
        [InlineData("crSL~ΨΩΜΙ ΟΛΙΚΗΣ ΑΛΕΣΕΩΣ ΜΕΓΑΛΟ ΜΕΓΕΘΟΣ ΕΞΤΡΑ~ ~1~1.50~1~0", "3/S/ΨΩΜΙ ΟΛΙΚΗΣ ΑΛΕΣΕΩ/Σ ΜΕΓΑΛΟ ΜΕΓΕΘΟΣ Ε/1/1.50/1/0/")]
        [InlineData("crSL~Milk~1 lt/bottle~2~0.90~2~0", "3/S/Milk/1 lt\\bottle/2/0.90/2/0/")]
        [InlineData("crRF~Milk~~1~0.90~2~0", "3/R/Milk//1/0.90/2/0/")]
        [InlineData("crD%~10", "4/10/ΕΚΠΤΩΣΗ %//0/0/0/")]
        [InlineData("crDE~1.00", "4/1.00/ΕΚΠΤΩΣΗ $//0/0/1/")]
        [InlineData("crT%~5", "4/5/ΕΚΠΤΩΣΗ ΜΣ %//0/1/0/")]
        [InlineData("crTE~2.00", "4/2.00/ΕΚΠΤΩΣΗ ΜΣ $//0/1/1/")]
        [InlineData("crCM~1~Ευχαριστούμε~0", "j/1/1/Ευχαριστούμε/0/ /")]
        [InlineData("crCR~1~10.00~0", "5/1/10.00/0////")]
        public void cashRegisterGetsTheCommandText(string message, string text)
        {
            using Driver driver = new Driver();
            Assert.Equal("OK", driver.send(message));
            Assert.Equal(text, Driver.next(driver.cashReg));
        }

        [Theory]
        [InlineData("10/00/00", "ERROR: Ανοιχτή ημέρα. Εκδώστε Ζ ή Μηδενισμό Αρχείων.")]
        [InlineData("7F/00/00", "ERROR: Γενικό σφάλμα")]
        [InlineData("00/04/00", "ERROR: Τέλος χαρτιού.")]
        [InlineData("00/00/01", "ERROR: Ανοιχτή απόδειξη.")]
        public void cashRegisterStatusGivesItsMessage(string status, string reply)
        {
            using Driver driver = new Driver(status: status);
            Assert.Equal(reply, driver.send("cr11~1"));
        }

        [Fact]
        public void cashRegisterStatusThatComesAfterTheAckIsRead()
        {
            using Driver driver = new Driver(status: "00/04/00");
            // The status frame comes 800 ms after the ACK, so reading must not stop at the ACK.
            driver.cashReg.fault = "frame late";
            Assert.Equal("ERROR: Τέλος χαρτιού.", driver.send("cr11~1"));
        }

        /// <summary>
        /// Silence, a NAK to the enquiry, no answer to the packet and a NAK to the packet must all
        /// give the same no-communication error within send's 30 seconds.
        /// </summary>
        [Theory]
        [InlineData("off")]
        [InlineData("enquiry refused")]
        [InlineData("packet unanswered")]
        [InlineData("packet refused")]
        public void cashRegisterThatDoesNotTakeTheCommandGivesAnError(string fault)
        {
            using Driver driver = new Driver();
            driver.cashReg.fault = fault;
            Assert.Equal("ERROR: Δεν υπάρχει επικοινωνία με την ταμειακή μηχανή", driver.send("cr11~1"));
        }

        [Fact]
        public void mistakesInCommandsAreAnsweredWithErrors()
        {
            using Driver driver = new Driver();
            Assert.Equal("ERROR: Άγνωστη Εντολή", driver.send("cdXX~l~a~r~b"));
            Assert.Equal("ERROR: Άγνωστη Εντολή", driver.send("scXX"));
            Assert.Equal("ERROR: Άγνωστη Εντολή", driver.send("crXX~1"));
            Assert.Equal("ERROR: Λάθος στην εντολή", driver.send("crSL~Milk"));
        }

        [Fact]
        public void missingPortIsAnsweredWithAnErrorAndTheProgramGoesOn()
        {
            using Driver driver = new Driver(scalePort: "/nonexistent/scale");
            Assert.StartsWith("ERROR:", driver.send("scGW"));
            Assert.Equal("None of the prefixes received", driver.send("xx"));
        }
    }
}
