/*
 * Lets the user file a report against a partner, optionally with an attached file, and posts it to
 * the backend as multipart form data. The file picked in OnChooseFileClicked is held in a field
 * until OnSubmitClicked reads it, so it must be chosen before submitting to be included.
 * Submitting first checks the stored user id, the partner id and both text fields. Success clears
 * the form and closes the popup, while any failure only shows an alert.
 */
namespace RalvaNix.Popups;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using CommunityToolkit.Maui.Views;
using RalvaNix.Services;

public partial class ReportPopup : Popup
{
    private int _partnerId;
    private readonly HttpClient _http;
    /// <summary>
    /// Null until a file is picked, replaced by each later pick, and reset after a successful
    /// submit.
    /// </summary>
    private FileResult _selectedFile;

    public ReportPopup(int partnerId)
    {
        InitializeComponent();
        _partnerId = partnerId;
        _http = new HttpClient();
    }


    private async void OnChooseFileClicked(object sender, EventArgs e)
    {
        var file = await FilePicker.PickAsync(new PickOptions
        {
            PickerTitle = "Select proof document"
        });

        // A cancelled picker yields null, which keeps any earlier choice.
        if (file != null)
        {
            _selectedFile = file;
            FileNameLabel.Text = file.FileName;
        }
    }

    private async void OnSubmitClicked(object sender, EventArgs e)
    {
        // Preferences.Get returns the default 0 when no UserId is stored, so 0 is treated as no
        // user.
        int userId = Preferences.Get("UserId", 0);
        if (userId == 0 || _partnerId == 0)
        {
            await Shell.Current.DisplayAlert("Error", "Missing user or partner information.", "OK");
            return;
        }

        if (string.IsNullOrWhiteSpace(TitleEntry.Text) || string.IsNullOrWhiteSpace(DescriptionEditor.Text))
        {
            await Shell.Current.DisplayAlert("Error", "Please fill out all fields.", "OK");
            return;
        }

        try
        {
            using var formData = new MultipartFormDataContent();
            formData.Add(new StringContent(userId.ToString()), "userId");
            formData.Add(new StringContent(_partnerId.ToString()), "partnerId");
            formData.Add(new StringContent(TitleEntry.Text), "title");
            formData.Add(new StringContent(DescriptionEditor.Text), "reportMessage");
            formData.Add(new StringContent(userId.ToString()), "reportedName");
            // The round-trip "o" format gives an ISO 8601 UTC timestamp ending in Z.
            formData.Add(new StringContent(DateTime.UtcNow.ToString("o")), "reportDate");
            formData.Add(new StringContent("User"), "reportedBy");

            if (_selectedFile != null)
            {
                // The stream goes into StreamContent, which is disposed along with formData when
                // the using scope ends.
                var stream = await _selectedFile.OpenReadAsync();
                var imageContent = new StreamContent(stream);
                imageContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                // Passing the file name gives the part a filename in its Content-Disposition
                // header.
                formData.Add(imageContent, "ImageFile", _selectedFile.FileName);
            }

            string url = BackendAddress.Of("https://backend.example/api/Report/InsertReport");
            var response = await _http.PostAsync(url, formData);

            if (response.IsSuccessStatusCode)
            {
                await Shell.Current.DisplayAlert("Success", "Report submitted successfully!", "OK");
                TitleEntry.Text = "";
                DescriptionEditor.Text = "";
                FileNameLabel.Text = "No file chosen";
                _selectedFile = null;
                Close();
            }
            else
            {
                // On a non-success status the fields and chosen file are kept, so the user can
                // resend.
                await Shell.Current.DisplayAlert("Error", "Failed to submit report.", "OK");
            }
        }
        catch (Exception ex)
        {
            // Exceptions from opening the file or sending the request end up here, and the popup
            // stays open.
            await Shell.Current.DisplayAlert("Error", "An error occurred: " + ex.Message, "OK");
        }
    }

    private void OnCloseClicked(object sender, EventArgs e)
    {
        // Closes without sending anything.
        Close();
    }
}
