/*
 * Modal sign-in window. It enables OK only while the trimmed email and password pass
 * CredentialsPolicy, then swaps to a progress view and hands them to App.Instance.Service.SignIn.
 * On success it closes with a true result; on failure it restores the input and shows the reason.
 * Any false result, from closing or from the sign-up link, cancels the service's pending sign-up
 * or sign-in.
 */
namespace Drarovia.Scatter
{
   using System.Windows;
   using System.Windows.Controls;

   public partial class SignInDialog : Window
   {

      public SignInDialog(Configuration config)
      {
         InitializeComponent();

         Loaded += Dialog_Loaded;
         // The XAML binds to the dialog itself, so the email box writes straight into Email.
         DataContext = this;
      }

      public static void Show()
      {
         var configuration = App.Instance.Configuration;
         var dialog = new SignInDialog(configuration);

         bool? dialogResult = dialog.ShowDialog();
         // ShowDialog yields false when the window closes without DialogResult set to true, so
         // closing, cancelling and the sign-up link all reach the cancel; a successful sign-in
         // gives true and skips it.
         if (dialogResult.HasValue && !dialogResult.Value)
         {
            App.Instance.Service.CancelSignupOrSignin();
         }
      }

      public string Email { get; set; }
      public string Password
      {
         get
         {
            return passwordBox.Password;
         }
      }

      public void SignUp_OnClick(object sender, RoutedEventArgs e)
      {
         // DialogResult is set to false so that Show cancels the pending request; BeginInvoke
         // queues the sign-up dialog instead of opening it from inside this click handler.
         DialogResult = false;
         Close();

         App.Instance.BeginInvoke(SignUpDialog.Show);
      }

      private void Dialog_Loaded(object sender, RoutedEventArgs e)
      {
         emailBox.Focus();
         okButton.IsEnabled = AreValidCredentials();
      }

      private void OkButton_Click(object sender, RoutedEventArgs e)
      {
         if (AreValidCredentials())
         {
            inputView.Visibility = Visibility.Hidden;
            progressView.Visibility = Visibility.Visible;

            var email = Email.Trim();
            var pass = Password.Trim();

            // The callback sets DialogResult and touches controls, so it must run on the UI
            // thread.
            App.Instance.Service.SignIn(email, pass, result =>
            {
               if (result == SignInResult.Success)
               {
                  DialogResult = true;
                  Close();
               }
               else
               {
                  inputView.Visibility = Visibility.Visible;
                  progressView.Visibility = Visibility.Hidden;

                  passwordBox.Focus();

                  if (result == SignInResult.InvalidCredentials)
                  {
                     errorText.Text = "Wrong email or password!";
                  }
                  else if (result == SignInResult.ServerFailure)
                  {
                     errorText.Text = "Failed to contact server!";
                  }
                  else if (result == SignInResult.ProtocolMismatch)
                  {
                     App.Instance.Service.UpgradeService.CheckForUpgradesNowIfIdle();
                     errorText.Text = "Scatter must be upgraded to a new version.";
                  }
               }
            });
         }
      }

      private bool AreValidCredentials()
      {
         // Email stays null until the user types, so it is checked before trimming; the
         // PasswordBox gives an empty string rather than null.
         var email = Email == null ? null : Email.Trim();
         var pass = Password.Trim();

         return CredentialsPolicy.IsAcceptableEmail(email) && CredentialsPolicy.IsAcceptablePassword(pass);
      }

      public void emailBox_TextChanged(object sender, TextChangedEventArgs e)
      {
         okButton.IsEnabled = AreValidCredentials();
      }

      private void passwordBox_PasswordChanged(object sender, RoutedEventArgs e)
      {
         okButton.IsEnabled = AreValidCredentials();
      }
   }
}
