// Stand-in for the ConfigHelper.java that UpdateAppPram copies into the Android project; not part of this product.
class ConfigHelper {
}
