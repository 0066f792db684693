/*
 * A popup that signs a user in by phone number and one-time code, using three sections shown one
 * after another: phone, code, and new-user details. OnSendOtp downloads the whole user list, stops
 * numbers marked Inactive, records whether the number is known and asks the backend to send a
 * code. OnVerifyOtp then either validates the code at once for a known number or moves to the
 * details section, where OnSubmitNewUser validates the code together with registration data. Both
 * success paths store the session in Preferences and close with "success|" plus the constructor's
 * partner id, while the close button returns null. _phone and _existingUser are set by OnSendOtp
 * and read by every later step, so the send step must run first.
 */
using CommunityToolkit.Maui.Views;
using System.Text;
using System.Text.Json;
using Microsoft.Maui.Storage;
using System.Net.Http.Json;
using RalvaNix.Services;

namespace RalvaNix.Popups;

public partial class UserLogin : Popup
{
    /// <summary>
    /// One client is kept for the popup's lifetime and reused by every request below.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Trimmed number from the first step, matched exactly against each user's mobileNo and sent as
    /// mobileNo in later requests.
    /// </summary>
    private string _phone = "";
    /// <summary>
    /// Set only in OnSendOtp after the status check passes, and read by OnVerifyOtp to choose
    /// between direct validation and the details form.
    /// </summary>
    private bool _existingUser;

    /// <summary>
    /// Appended to the success close result, so a partner id of 7 closes with "success|7".
    /// </summary>
    private int _partnerId;
    private readonly string BaseUrl = BackendAddress.Of("https://api-backend.example");

    public UserLogin(int partnerId)
    {
        InitializeComponent();
        _http = new HttpClient();
        // Save the partnerId so we can pass it to the close method later
        _partnerId = partnerId;
    }
    /// <summary>
    /// Returns the userName of the first list entry whose mobileNo equals _phone, and null on a
    /// non-success status, no match, a missing property or a parse error.
    /// </summary>
    private async Task<string?> GetExistingUserName()
    {
        try
        {
            var response = await _http.GetAsync($"{BaseUrl}/api/Users/GetUsers");
            if (!response.IsSuccessStatusCode) return null;

            var json = await response.Content.ReadAsStringAsync();

            using var doc = JsonDocument.Parse(json);
            var users = doc.RootElement.GetProperty("data");


            foreach (var u in users.EnumerateArray())
            {
                if (u.GetProperty("mobileNo").GetString() == _phone)
                {
                    return u.GetProperty("userName").GetString();
                }
            }
        }
        catch { }

        return null;
    }
    private async void OnSendOtp(object sender, EventArgs e)
    {

        // Empty or null entry text becomes "", which then fails the length check.
        _phone = PhoneEntry.Text?.Trim() ?? "";

        // The length is taken after trimming, so "98765 43210" counts 11 characters and is
        // rejected.
        if (_phone.Length != 10)
        {
            await Shell.Current.DisplayAlert("Invalid", "Enter valid 10-digit number", "OK");
            return;
        }

        // 1. Check User Existence & Active Status FIRST
        try
        {
            var userUrl = $"{BaseUrl}/api/Users/GetUsers";
            var userResponse = await _http.GetAsync(userUrl);

            bool userFound = false;
            // An unknown number keeps userActive true and userFound false, so it is treated as a
            // new user and still gets a code.
            bool userActive = true; // Default to true

            if (userResponse.IsSuccessStatusCode)
            {
                var userJson = await userResponse.Content.ReadAsStringAsync();
                using var userDoc = JsonDocument.Parse(userJson);
                var users = userDoc.RootElement.GetProperty("data");

                // The loop does not stop at the first match, so if several entries share the
                // number, any one marked Inactive blocks sending.
                foreach (var u in users.EnumerateArray())
                {
                    if (u.GetProperty("mobileNo").GetString() == _phone)
                    {
                        userFound = true;

                        // Check if status is Inactive
                        if (u.GetProperty("isStatus").GetString() == "Inactive")
                        {
                            userActive = false;
                        }
                    }
                }
            }

            // 🔥 2. VALIDATION: If user exists but is Inactive, STOP HERE
            if (userFound && !userActive)
            {
                await Shell.Current.DisplayAlert("Blocked", "Invalid Status, contact admin", "OK");
                return; // <--- Stops execution. OTP is NOT sent.
            }

            // 3. Set flags for next steps
            _existingUser = userFound;

            // 4. Hit OTP API (Only reaches here if user is valid/active or new)
            var url = $"{BaseUrl}/api/Login/send-otp?countryCode=%2B91&mobileNo={_phone}";
            // "%2B91" is the URL-encoded "+91". The post has no body, and all of its data travels
            // in the query string.
            var response = await _http.PostAsync(url, null);

            // Returning here leaves the phone section visible, so the user can try again.
            if (!response.IsSuccessStatusCode)
            {
                await Shell.Current.DisplayAlert("Error", "Failed to send OTP", "OK");
                return;
            }
        }
        catch (Exception)
        {
            // Offline, or an answer that is not the expected JSON.
            await Shell.Current.DisplayAlert("Error", "Failed to send OTP", "OK");
            return;
        }

        // 5. Animate to OTP Section
        await PhoneSection.TranslateTo(-300, 0, 250, Easing.CubicIn);
        // The phone section is hidden only after its slide-out finishes, and then the code section
        // slides to its resting position.
        PhoneSection.IsVisible = false;

        OtpSection.IsVisible = true;
        await OtpSection.TranslateTo(0, 0, 250, Easing.CubicOut);
        OtpEntry.Focus();
    }

    /// <summary>
    /// Works like the name lookup, but returns the matching entry's location.
    /// </summary>
    private async Task<string?> GetExistingUserLocation()
    {
        try
        {
            var response = await _http.GetAsync($"{BaseUrl}/api/Users/GetUsers");
            if (!response.IsSuccessStatusCode) return null;

            var json = await response.Content.ReadAsStringAsync();

            using var doc = JsonDocument.Parse(json);
            var users = doc.RootElement.GetProperty("data");


            foreach (var u in users.EnumerateArray())
            {
                if (u.GetProperty("mobileNo").GetString() == _phone)
                {
                    return u.GetProperty("location").GetString();
                }
            }
        }
        catch { }

        return null;
    }
    private async void OnVerifyOtp(object sender, EventArgs e)
    {
        var otp = OtpEntry.Text?.Trim() ?? "";

        // Only the length is checked here. The backend decides whether the code is correct.
        if (otp.Length != 6)
        {
            await Shell.Current.DisplayAlert("Invalid", "Enter 6-digit OTP", "OK");
            return;
        }

        if (_existingUser)
        {
            await ValidateOtpForExistingUser(otp);
        }
        else
        {
            // New user → go to details section
            await OtpSection.TranslateTo(-300, 0, 250, Easing.CubicIn);
            OtpSection.IsVisible = false;

            NewUserSection.IsVisible = true;
            await NewUserSection.TranslateTo(0, 0, 250, Easing.CubicOut);
            NameEntry.Focus();
        }
    }
    private async Task ValidateOtpForExistingUser(string otp)
    {
       // An existing user sends isRegistration false with blank name and location.
       var payload = new {

    isRegistration = false,
    name = "",
    countryCode = "+91",
    mobileNo = _phone,
    otp = otp,
    location = ""

};
       var response = await PostValidateOtp(payload);
       // A null response means the post threw and PostValidateOtp has already shown its alert.
       if (response == null) return;

       

        if (!response.IsSuccessStatusCode)
        {
            await Shell.Current.DisplayAlert("Invalid OTP", "Please try again", "OK");
            return;
        }

       // The user list is fetched again after validation. A miss yields (0, null, null).
       var (userId, name, location) = await GetExistingUserDetails(); // Fetch name & location

    // Save Session
    Preferences.Set("LoggedIn", true);
    Preferences.Set("Phone", _phone);
    // Empty lookups do not overwrite earlier stored values. A UserId is stored only when positive,
    // so the 0 from a failed lookup leaves any previous id in place.
    if(!string.IsNullOrEmpty(name)) Preferences.Set("UserName", name);
    if(!string.IsNullOrEmpty(location)) Preferences.Set("Location", location);
    if(userId > 0)
        Preferences.Set("UserId", userId);   // ⭐ SAVE USER ID HERE

    Close($"success|{_partnerId}");
    }

    private async void OnSubmitNewUser(object sender, EventArgs e)
    {
        // Both fields are trimmed, so whitespace-only input counts as empty in the check below.
        string name = NameEntry.Text?.Trim() ?? "";
        string location = LocationEntry.Text?.Trim() ?? "";

        if (name == "" || location == "")
        {
            await Shell.Current.DisplayAlert("Missing Info", "Please enter name & location", "OK");
            return;
        }

        // The code typed in the previous section is read again from OtpEntry, so checking the code
        // and creating the account happen in one request.
        var payload = new
        {
            isRegistration = true,
            name = name,
            countryCode = "+91",
            mobileNo = _phone,
            otp = OtpEntry.Text?.Trim() ?? "",
            location = location
        };

        var response = await PostValidateOtp(payload);
        if (response == null) return;

        if (!response.IsSuccessStatusCode)
        {
            await Shell.Current.DisplayAlert("Error", "OTP Validation Failed", "OK");
            return;
        }

        // These values come from the form, because the account may not be found by the lookup that
        // follows.
        Preferences.Set("LoggedIn", true);
        Preferences.Set("Phone", _phone);
        Preferences.Set("UserName", name);
        Preferences.Set("Location", location);
        // The list is looked up after registration to learn the id the backend assigned to this
        // number.
        var (userId, _, _) = await GetExistingUserDetails();
        if (userId > 0)
            Preferences.Set("UserId", userId);

        await Shell.Current.DisplayAlert("Success", "Account Created Successfully!", "OK");
        
        Close($"success|{_partnerId}");
    }

    // Offline or a failed send shows the alert and gives null.
    private async Task<HttpResponseMessage?> PostValidateOtp(object payload)
    {
        try
        {
            // A non-success status returns normally for the caller to inspect. Only thrown
            // exceptions reach the catch.
            return await _http.PostAsync($"{BaseUrl}/api/Login/validate-otp",
                new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"));
        }
        catch (Exception)
        {
            await Shell.Current.DisplayAlert("Error", "OTP Validation Failed", "OK");
            return null;
        }
    }

    private void OnCloseClicked(object sender, EventArgs e)
    {
        // Closing with null instead of a "success|" string tells the caller that no login
        // happened.
        Close(null);   // cancel login
    }

    private async Task<(int userId, string name, string location)> GetExistingUserDetails()
{
    try
    {
        var response = await _http.GetAsync($"{BaseUrl}/api/Users/GetUsers");
        // (0, null, null) means not found, and callers test for an id greater than 0.
        if (!response.IsSuccessStatusCode) return (0, null, null);

        var json = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(json);

        var users = doc.RootElement.GetProperty("data");

        foreach (var u in users.EnumerateArray())
        {
            if (u.GetProperty("mobileNo").GetString() == _phone)
            {
                // If userId is missing or not a number, the call throws, the catch below swallows
                // it and the method returns the not-found tuple.
                int id = u.GetProperty("userId").GetInt32();
                string name = u.GetProperty("userName").GetString();
                string loc = u.GetProperty("location").GetString();

                return (id, name, loc);
            }
        }
    }
    catch { }

    return (0, null, null);
}

}
