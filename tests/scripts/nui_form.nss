// The NUI tour's form: a window with a label, a text field, a check box and OK and Cancel buttons.
void main()
{
    json jForm = JsonParse("{\"title\":\"Form\",\"root\":{\"type\":\"col\",\"children\":["
        + "{\"type\":\"label\",\"value\":\"Name\"},{\"type\":\"textedit\",\"id\":\"name\",\"value\":{\"bind\":\"name\"}},"
        + "{\"type\":\"check\",\"id\":\"agree\",\"label\":\"Agree\",\"value\":{\"bind\":\"agree\"}},"
        + "{\"type\":\"row\",\"children\":[{\"type\":\"button\",\"id\":\"ok\",\"label\":\"OK\"},"
        + "{\"type\":\"button\",\"id\":\"cancel\",\"label\":\"Cancel\"}]}]}}");
    int nToken = NuiCreate(OBJECT_SELF, jForm, "form", "");
    NuiSetBind(OBJECT_SELF, nToken, "name", JsonString(GetName(OBJECT_SELF)));
}
