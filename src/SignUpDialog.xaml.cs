/*
 * Modal sign-up window in which the OK button stays disabled until the terms box is checked and
 * the trimmed email and password meet CredentialsPolicy. OK swaps the input view for a progress
 * view and calls the service's SignUp with a callback. Either success result closes the dialog as
 * true and shows a message, while any other result restores the input view with an error text. An
 * explicit false result, from switching to sign-in, cancels the pending flow in Show; the sign-in
 * dialog is queued through BeginInvoke so it opens only after this modal dialog has closed.
 */
namespace Drarovia.Scatter
{
   using System;
   using System.ComponentModel;
   using System.Diagnostics;
   using System.Windows;
   using System.Windows.Controls;

   public partial class SignUpDialog : Window
   {

      public SignUpDialog(Configuration config)
      {
         InitializeComponent();

         Loaded += Dialog_Loaded;
         DataContext = this;
      }

      public static void Show()
      {
         var configuration = App.Instance.Configuration;
         var dialog = new SignUpDialog(configuration);
         
         bool? dialogResult = dialog.ShowDialog();
         // Only an explicit false result cancels; the successful paths set true and skip the
         // cancel.
         if (dialogResult.HasValue && !dialogResult.Value)
         {
            App.Instance.Service.CancelSignupOrSignin();
         }
      }

      /// <summary>
      /// Bound to the email box, and null until the user types, which AreValidCredentials allows
      /// for.
      /// </summary>
      public string Email { get; set; }
      public string Password
      {
         get
         {
            // Read from the password box on each access rather than stored.
            return passwordBox.Password;
         }         
      }

      public void SignIn_OnClick(object sender, RoutedEventArgs e)
      {
         DialogResult = false;
         Close();

         // The sign-in dialog is queued rather than shown here, so it opens after this dialog's
         // ShowDialog has returned and Show has run the cancel.
         App.Instance.BeginInvoke(SignInDialog.Show);
      }

      private void Dialog_Loaded(object sender, RoutedEventArgs e)
      {
         emailBox.Focus();
         // Sets the initial state, because no change event has fired yet when the window loads.
         okButton.IsEnabled = AreValidCredentials();
      }

      private void OkButton_Click(object sender, RoutedEventArgs e)
      {
         if (AreValidCredentials())
         {
            // The progress view replaces the input view before the request, so the user cannot
            // edit or resubmit while waiting.
            inputView.Visibility = Visibility.Hidden;
            progressView.Visibility = Visibility.Visible;
            
            var service = App.Instance.Service;
            
            // Email is non-null here because AreValidCredentials passed, and the same trimmed
            // values that were validated are sent.
            var email = Email.Trim();
            var pass = Password.Trim();

            service.SignUp(email, pass, result =>
            {
               if (result == SignUpResult.Success)
               {
                  DialogResult = true;
                  Close();

                  MessageBox.Show(string.Format("Scatter account for \"{0}\" has been successfully created. Sign in with the same email address on other devices to sync your data.", Email.Trim()), "Sign up", MessageBoxButton.OK, MessageBoxImage.Information);
               }
               else if (result == SignUpResult.SuccessSignedIn)
               {
                  DialogResult = true;
                  Close();

                  MessageBox.Show("A Scatter account with those credentials exists already. You have been signed in.", "Sign up", MessageBoxButton.OK, MessageBoxImage.Information);
               }
               else
               {
                  inputView.Visibility = Visibility.Visible;
                  progressView.Visibility = Visibility.Hidden;

                  passwordBox.Focus();

                  // A result other than the three below restores the input view but leaves the
                  // previous error text in place.
                  if (result == SignUpResult.DuplicateEmail)
                  {
                     errorText.Text = "This email has already been taken!";                     
                  }
                  else if (result == SignUpResult.ServerFailure)
                  {
                     errorText.Text = "Failed to contact server!";                     
                  }
                  else if (result == SignUpResult.ProtocolMismatch)
                  {
                     // A protocol mismatch also starts an upgrade check as well as showing the
                     // message.
                     App.Instance.Service.UpgradeService.CheckForUpgradesNowIfIdle();
                     errorText.Text = "Scatter must be upgraded to a new version.";                     
                  }
               }
            });            
         }
      }

      private bool AreValidCredentials()
      {
         // The terms box must be checked; an indeterminate (null) state counts as unchecked.
         if (!termsCheckbox.IsChecked.GetValueOrDefault() || !termsCheckbox.IsChecked.HasValue)
         {
            return false;
         }

         var email = Email == null ? null : Email.Trim();
         var pass = Password.Trim();

         if(!CredentialsPolicy.IsAcceptableEmail(email))
         {
            return false;
         }

         if(!CredentialsPolicy.IsAcceptablePassword(pass))
         {
            return false;
         }

         return true;
      }

      public void emailBox_TextChanged(object sender, TextChangedEventArgs e)
      {
         // Every edit to email, password or terms re-evaluates the button, so it always reflects
         // the current input.
         okButton.IsEnabled = AreValidCredentials();
      }

      private void passwordBox_PasswordChanged(object sender, RoutedEventArgs e)
      {
         okButton.IsEnabled = AreValidCredentials();
      }

      private void termsCheckbox_Checked(object sender, RoutedEventArgs e)
      {
         okButton.IsEnabled = AreValidCredentials();
      }

      private void termsCheckbox_Unchecked(object sender, RoutedEventArgs e)
      {
         okButton.IsEnabled = AreValidCredentials();
      }

      private void terms_Click(object sender, RoutedEventArgs e)
      {
         string target = "http://www.product.example/terms.html";
         try
         {
            // Hands the address to the shell, which opens it in the default handler.
            System.Diagnostics.Process.Start(target);
         }
         catch (System.ComponentModel.Win32Exception noBrowser)
         {
            // Only a Win32Exception with this one error code shows its message; any other
            // Win32Exception is swallowed silently, while every other exception's message is
            // shown.
            if (noBrowser.ErrorCode == -2147467259)
               MessageBox.Show(noBrowser.Message);
         }
         catch (System.Exception other)
         {
            MessageBox.Show(other.Message);
         }
      }
     
   }
}
