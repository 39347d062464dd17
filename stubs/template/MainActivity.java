// Stand-in for the MainActivity.java that UpdateAppPram copies into the Android project; not part of this product.
class MainActivity {
}
