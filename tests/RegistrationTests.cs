/*
 * Walks through product registration, adding a phone to a registered product, login, password
 * reset and form checks, against the cloud fake in app.Cloud. Tests start at the product id entry,
 * unless NoCloud or a stored product is given to the constructor, and they finish by reading the
 * Registrations entry for AppPhone.NewProduct. The default form lines in AppPhone.Form are edited
 * with LINQ to test other names, emails or bad fields.
 */
using System.Linq;
using DeviceCloud;
using Xunit;

namespace CYTATOR.Tests
{
    public class RegistrationTests
    {
        [Fact]
        public void StartWithoutCloudSaysCloudNotAvailable()
        {
            using (var app = new AppPhone(AppPhone.NoCloud()))
            {
                app.Shows("== CYTATOR Home Ventilation ==");
                app.Shows("Cloud service not available! Please check your options for internet access");
            }
        }

        [Fact]
        public void FirstRegistrationShowsUnitData()
        {
            using (var app = new AppPhone())
            {
                app.Shows("entry: product id");
                // The product id C7A1000100 is rejected, and "OK" dismisses the alert before the
                // normal registration runs.
                app.Send("type product id = C7A1000100", "tap Continue");
                app.Shows("Invalid product id!");
                app.Send("OK");
                app.Register();
                app.Shows("label: 22");
                // The stored email shows that the form's email reached the account for NewProduct.
                Assert.Equal("ann@example.com", app.Cloud.Registrations[AppPhone.NewProduct].Email);
            }
        }

        [Fact]
        public void RegistrationSendsNameAndEmailWhole()
        {
            using (var app = new AppPhone())
            {
                // The '&' in the name and the '+' in the email must reach the account exactly as
                // typed.
                app.Register("label: Normal", AppPhone.Form.Select(line => line
                    .Replace("Ann Smith", "Ann & Bob Smith").Replace("ann@", "ann+home@")).ToArray());
                var account = app.Cloud.Registrations[AppPhone.NewProduct];
                Assert.Equal(("Ann & Bob Smith", "ann+home@example.com"), (account.Name, account.Email));
            }
        }

        [Fact]
        public void AddThisPhoneToRegisteredProduct()
        {
            using (var app = new AppPhone(setUp: cloud => cloud.Registrations[AppPhone.NewProduct] =
                new Account { Name = "Ann", Email = "ann@example.com", Pw = AppPhone.Hash("secret1") }))
            {
                app.Shows("entry: product id");
                app.Send("type product id = " + AppPhone.NewProduct, "tap Continue");
                app.Shows("Add a device.");
                // Bob is a different name from the seeded "Ann", but adding the device still
                // succeeds because the email and password match.
                app.Send("type your full name = Bob", "type registered email = ann@example.com", "type registered password = secret1", "tap Add this device");
                app.Shows("label: Normal");
            }
        }

        [Fact]
        public void LogOutAndLogInAgain()
        {
            using (var app = new AppPhone())
            {
                app.Register();
                app.LogOut();
                // "wrong12" is six characters long, so it fails on the match check instead of on
                // length.
                app.Send("type registered email = ann@example.com", "type registered password = wrong12", "tap Login");
                app.Shows("do not match");
                app.Send("OK", "type registered password = secret1", "tap Login");
                app.Shows("label: Normal");
            }
        }

        [Theory]
        [InlineData("ann@example.com")]
        [InlineData("ann+home@example.com")]
        public void ForgotPasswordThenLogInWithNewPassword(string email)
        {
            using (var app = new AppPhone())
            {
                app.Register("label: Normal", AppPhone.Form.Select(line => line.Replace("ann@example.com", email)).ToArray());
                app.LogOut();
                app.Send("tap Forgot Password", "type registered email = " + email, "tap Get Verification Code");
                app.Shows("entry: verification code");
                // The verification code is read back from the cloud account, since the test cannot
                // receive it any other way.
                app.Send("type verification code = " + app.Cloud.Registrations[AppPhone.NewProduct].VerCode, "tap Continue");
                app.Shows("entry: new password");
                app.Send("type new password = newpass1", "tap Continue");
                app.Shows("label: Normal");
                app.LogOut();
                // After the reset, logging in with the new password must work for both a plain
                // email and one containing '+'.
                app.Send("type registered email = " + email, "type registered password = newpass1", "tap Login");
                app.Shows("label: Normal");
            }
        }

        [Fact]
        public void ProductWithoutOwnerTakesEmailAndPassword()
        {
            // Starting with the ownerless product goes straight to the page for changing the email
            // and/or password, with no product id step.
            using (var app = new AppPhone(storedProduct: AppPhone.OwnerlessProduct))
            {
                app.Shows("Change email and/or password.");
                app.Send("type your full name = Cy", "type registered email = cy@example.com", "type registered password = secret1", "tap Continue");
                app.Shows("label: Normal");
            }
        }

        [Fact]
        public void ProductNotActivatedSaysSo()
        {
            using (var app = new AppPhone())
            {
                app.Shows("entry: product id");
                app.Send("type product id = " + AppPhone.InactiveProduct, "tap Continue");
                // An inactive product stops at this message instead of opening the registration
                // form.
                app.Shows("Your account is not activated.");
            }
        }
        [Theory]
        [InlineData("your full name", " ", "Invalid full name!")]
        [InlineData("email", "ann.example.com", "Invalid email!")]
        [InlineData("phone", "021", "Invalid phone number!")]
        [InlineData("post code", "101", "Post code too short (4+ char)!")]
        [InlineData("password", "abc12", "Password too short (6+ char)!")]
        [InlineData("password confirmation", "secret2", "Confirmation password does not match the password!")]
        [InlineData("time zone", null, "No time zone selected!")]
        public void RegistrationFormChecksEachField(string field, string value, string alert)
        {
            using (var app = new AppPhone())
            {
                // The field's own line is removed; "type password =" does not match "type password
                // confirmation =" because '=' must follow directly, and for time zone the "tap
                // Select" and "New Zealand" lines are dropped as well.
                var form = AppPhone.Form.Where(line => !line.StartsWith("type " + field + " =") &&
                    (field != "time zone" || (line != "tap Select" && line != "New Zealand"))).ToList();
                // A null value adds nothing, so the time zone case submits with no selection.
                if (value != null) form.Add("type " + field + " = " + value);
                app.Register(status: alert, form: form.ToArray());
                // A form that fails any check must leave no account for NewProduct.
                Assert.False(app.Cloud.Registrations.ContainsKey(AppPhone.NewProduct));
            }
        }
    }
}
