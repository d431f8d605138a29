/*
 * Supplies a widget fragment that UIExtenderEx places after the TopPanelParent widget of the
 * CharacterDeveloper prefab. GetDocument parses the constant markup into a new XmlDocument on each
 * call. The root's DataSource points at the BLDBPlanPicker property exposed by the mixin. As a
 * result, the inner bindings (PlanList, RefreshHint, CaptionText, IsShown and the ExecuteRefresh
 * command) resolve against PlanPickerVM.
 */
using Bannerlord.UIExtenderEx.Attributes;
using Bannerlord.UIExtenderEx.Prefabs2;

namespace BLCharacterImport.UiExt
{
    /// <summary>
    /// Inserts the plan picker into CharacterDeveloper after the TopPanelParent widget,
    /// and binds the preloaded DataSource="{BLDBPlanPicker}".
    /// </summary>
    [PrefabExtension("CharacterDeveloper", "descendant::Widget[@Id='TopPanelParent']")]
    public class PlanPickerInsertPatch : PrefabExtensionInsertPatch
    {
        /// <summary>
        /// Root visibility is bound to IsShown, so when the mixin sets IsShown to false the whole
        /// block disappears. The negative PositionXOffset shifts the block left of the horizontal
        /// centre.
        /// </summary>
        private const string Fragment =
"<Widget Id='BLDBPlanPickerRoot' DataSource='{BLDBPlanPicker}' " +
"WidthSizePolicy='Fixed' HeightSizePolicy='CoverChildren' SuggestedWidth='340' " +
"HorizontalAlignment='Center' VerticalAlignment='Top' PositionXOffset='-624' MarginTop='10' IsVisible='@IsShown'>" +
  "<Children>" +
    "<ListPanel WidthSizePolicy='CoverChildren' HeightSizePolicy='CoverChildren' StackLayout.LayoutMethod='VerticalTopToBottom'>" +
      "<Children>" +
        // Dropdown row: dropdown + Refresh.
        "<ListPanel WidthSizePolicy='CoverChildren' HeightSizePolicy='CoverChildren' StackLayout.LayoutMethod='HorizontalLeftToRight'>" +
          "<Children>" +
            "<Standard.DropdownWithHorizontalControl Id='PlanDropdownParent' VerticalAlignment='Center' " +
            "Parameter.SelectorDataSource='{PlanList}' Parameter.ShowNextAndPrevious='false' " +
            "Parameter.IsCustomWidth='true' Parameter.CustomWidth='280' />" +
            "<ButtonWidget Id='PlanRefreshButton' DoNotPassEventsToChildren='true' Command.Click='ExecuteRefresh' " +
              "WidthSizePolicy='Fixed' HeightSizePolicy='Fixed' SuggestedWidth='54' SuggestedHeight='40' " +
              "MarginLeft='6' VerticalAlignment='Center' Brush='FaceGen.Extension.Button'>" +
              "<Children>" +
                "<HintWidget DataSource='{RefreshHint}' WidthSizePolicy='Fixed' HeightSizePolicy='Fixed' " +
                "SuggestedWidth='30' SuggestedHeight='26' HorizontalAlignment='Center' VerticalAlignment='Center' " +
                "Sprite='StdAssets\\icon_reset' Command.HoverBegin='ExecuteBeginHint' Command.HoverEnd='ExecuteEndHint' />" +
              "</Children>" +
            "</ButtonWidget>" +
          "</Children>" +
        "</ListPanel>" +
        // Caption: which character the list matches.
        "<TextWidget WidthSizePolicy='CoverChildren' HeightSizePolicy='CoverChildren' MarginLeft='4' MarginTop='2' " +
        "Brush='CharacterDeveloper.GridSkillName.Text' Brush.FontSize='15' Text='@CaptionText' DoNotAcceptEvents='true' />" +
      "</Children>" +
    "</ListPanel>" +
  "</Children>" +
"</Widget>";

        /// <summary>
        /// Append places the fragment relative to the widget matched by the attribute's XPath
        /// rather than replacing that widget.
        /// </summary>
        public override InsertType Type => InsertType.Append;

        [PrefabExtensionXmlDocument]
        public System.Xml.XmlDocument GetDocument()
        {
            var doc = new System.Xml.XmlDocument();
            // LoadXml throws on malformed markup, so any edit to Fragment must keep its tags
            // balanced and its attribute quoting consistent.
            doc.LoadXml(Fragment);
            return doc;
        }
    }
}
